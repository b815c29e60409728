/*
 * Keeps the plugin's in-memory authorization state (revoked, offline-locked or allowed) in step
 * with server device-status replies and the local offline license, and gates business actions on
 * that state. Two timers drive the background work: a heartbeat that calls CheckNowFireAndForget
 * every 60 seconds after a 3-second delay, and a one-shot deadline timer that is re-armed to the
 * local license's next cutoff or to a retry delay. Business entry points read the flags, may
 * restore offline grace, and request throttled background checks. CheckNowAsync and
 * CheckOfflineProofRevocationAsync sort each server reply into allowed, hard revocation, login
 * required or soft block, then call the matching Mark, Restore or Complete helper. An
 * authorization-flow epoch, the session token and a suspend deadline let results that land during
 * or after a login be discarded. All shared state lives in static fields changed through
 * Interlocked plus AppDomain data flags, and Start must run before either timer exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using MissionPlanner;
using Timer = System.Threading.Timer;
using FenriVan.DoodleSprayPlugin;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// All members are static, so one set of flags and timestamps is shared by the timer threads,
    /// network-change callbacks, background checks and UI callers in the process.
    /// </summary>
    internal static class QuantumRevocationGuard
    {
        /// <summary>
        /// Set to 1 by the first Start call through CompareExchange, so the timers and the network
        /// subscription are created only once.
        /// </summary>
        private static int _started;
        /// <summary>
        /// Single-flight latch for CheckNowAsync; both CheckNowFireAndForget and
        /// EnforceOfflineDeadlineIfExpiredAsync take it with CompareExchange and release it in a
        /// finally block.
        /// </summary>
        private static int _checking;
        /// <summary>
        /// 1 after MarkRevoked accepts a hard server revocation. It is cleared again by a new
        /// login, a successful authorization, a live server proof, a preserved offline snapshot or
        /// a forced logout.
        /// </summary>
        private static int _revoked;
        /// <summary>
        /// One-popup latch shared by NotifyOfflineLockedOnce and NotifyRevokedOnce, so whichever
        /// fires first uses it up until a later reset sets it back to 0.
        /// </summary>
        private static int _notified;
        /// <summary>
        /// Keeps CloseBusinessWindows from queuing a second close pass while one is still pending
        /// on the UI thread.
        /// </summary>
        private static int _closingForms;
        /// <summary>
        /// While 1, IsSuspended reports true no matter what the suspend deadline says, so
        /// background checks cannot overwrite flags mid-login.
        /// </summary>
        private static int _loginOrAuthorizationActive;

        // 网络断开后的离线票据足够新时，不再把插件锁死为“离线额度需要联网校验”。
        // _offlineLocked=1 表示当前运行态必须提示并禁用业务动作；
        // _offlineLocked=0 表示本地离线票据仍可放行，网络恢复后后台重试会自动覆盖这个软态。
        private static int _offlineLocked;
        /// <summary>
        /// Bumped on every BeginLoginOrAuthorization. Background checks read it before awaiting the
        /// network and drop their result if it has changed by the time the reply arrives.
        /// </summary>
        private static long _authorizationFlowEpoch;
        /// <summary>
        /// One-shot latch for both offline runtime notices. Together with the 12-hour gap it limits
        /// those popups, and it is reset whenever the server confirms authorization.
        /// </summary>
        private static int _offlineRuntimeNoticeShown;
        private static long _lastOfflineRuntimeNoticeUtcTicks;
        /// <summary>
        /// Periodic heartbeat timer; login pauses it and later calls restore it to the
        /// 3-second/60-second pattern.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Every Change call passes an infinite period, so this timer only ever fires once per
        /// arming. Each caller re-arms it for a cutoff, a retry or a probe window.
        /// </summary>
        private static Timer _offlineDeadlineTimer;
        private static long _lastLiveCheckUtcTicks;
        private static long _lastManualNoticeUtcTicks;
        /// <summary>
        /// Background work is suspended until this UTC tick value; 0 or any past value means not
        /// suspended.
        /// </summary>
        private static long _suspendUntilUtcTicks;

        // 状态检查退避。
        private const int RuntimeNetworkCacheMilliseconds = 750;
        /// <summary>
        /// 0 means no attempt has been recorded, which lets the next status check pass the throttle
        /// at once; several paths reset it to 0 for that reason.
        /// </summary>
        private static long _lastStatusCheckAttemptUtcTicks;
        /// <summary>
        /// Status checks are skipped while the current time is before this tick value.
        /// SetStatusCheckBackoff only ever pushes it later.
        /// </summary>
        private static long _statusCheckBackoffUntilUtcTicks;
        private static long _lastOfflineProofProbeUtcTicks;
        /// <summary>
        /// Start of the 15-second online probe window opened by TryBeginOnlineDeadlineProbe; 0
        /// means no window is open.
        /// </summary>
        private static long _offlineRevalidationStartedUtcTicks;
        private static long _lastSignedLeaseRefreshAttemptUtcTicks;
        /// <summary>
        /// Time of the last server allowed=1 answer. It feeds both the 25-second recent-proof
        /// window and the 75-second security window.
        /// </summary>
        private static long _lastServerAllowedUtcTicks;
        /// <summary>
        /// Slightly below the 60-second heartbeat period, so each heartbeat tick normally passes
        /// the throttle while extra business-driven requests in between do not.
        /// </summary>
        private const double StatusCheckNormalMinSeconds = 55.0;
        private const double StatusCheckForceMinSeconds = 5.0;
        private const double StatusCheckNetworkFailureBackoffSeconds = 60.0;
        /// <summary>
        /// Used for both the first locked-state retry delay and the base of the doubling schedule
        /// in ScheduleLockedRecoveryRetry.
        /// </summary>
        private const double OfflineLockedRecoveryBackoffSeconds = 15.0;
        private const double StatusCheckSoftBlockBackoffSeconds = 60.0;
        private const double StatusCheckLoginRequiredBackoffSeconds = 15.0;

        // 没有缓存会话、只能凭本地离线票据向服务器刷新时使用的节流。
        private const double OfflineProofProbeNormalMinSeconds = 60.0;
        /// <summary>
        /// Forced offline-proof probes may repeat after 5 seconds; normal ones wait 60.
        /// </summary>
        private const double OfflineProofProbeForceMinSeconds = 5.0;
        /// <summary>
        /// Minimum gap between durable signed-lease refresh attempts, enforced by
        /// TryMarkSignedLeaseRefreshAttempt.
        /// </summary>
        private const double SignedLeaseRefreshRetryMinSeconds = 60.0;

        // 最近一次服务器 allowed=1 仅用于短暂抑制刚恢复网络时的状态检查风暴。
        private const double RecentServerAuthorizationContinuitySeconds = 25.0;
        /// <summary>
        /// Window during which the last server allowed answer still counts as fresh online proof
        /// for the security accessors below.
        /// </summary>
        private const double SecurityOnlineProofContinuitySeconds = 75.0;

        /// <summary>
        /// Exponent counter for the locked recovery backoff; it is clamped to the range 0 to 5 when
        /// used.
        /// </summary>
        private static int _offlineLockedRecoveryAttempt;
        /// <summary>
        /// Stays 0 while the network is up and holds the UTC ticks of the last observed disconnect
        /// otherwise.
        /// </summary>
        private static long _lastRuntimeNetworkDisconnectedUtcTicks;
        private static long _runtimeNetworkProbeUtcTicks;
        /// <summary>
        /// Length of the window in which an expired-authorization block keeps asking the server
        /// before the lock is applied.
        /// </summary>
        private const double DeadlineOnlineProbeSeconds = 15.0;
        /// <summary>
        /// Upper bound for the doubling recovery delay (15, 30, 60, 120, 240, then 300 instead of
        /// 480).
        /// </summary>
        private const double OfflineLockedRecoveryMaxSeconds = 300.0;
        /// <summary>
        /// Minimum hours between offline runtime popups, checked against
        /// _lastOfflineRuntimeNoticeUtcTicks.
        /// </summary>
        private const double OfflineRuntimeNoticeMinHours = 12.0;
        /// <summary>
        /// Plain field without Interlocked; it is written from timer and task threads and read by
        /// UI popups, so a reader sees whichever message was written last.
        /// </summary>
        private static string _lastMessage = "授权状态尚未初始化。";

        /// <summary>
        /// -1 means the network has never been probed; 0 and 1 are cached results from probes or
        /// change events.
        /// </summary>
        private static int _runtimeNetworkAvailable = -1;

        public static bool IsRevoked
        {
            get { return Volatile.Read(ref _revoked) == 1; }
        }

        public static bool IsOfflineLocked
        {
            get { return Volatile.Read(ref _offlineLocked) == 1; }
        }

        /// <summary>
        /// Returns the most recent status text for UI display; each lock, restore or failure path
        /// overwrites it.
        /// </summary>
        public static string LastMessage
        {
            get { return _lastMessage; }
        }

        /// <summary>
        /// 业务运行时网络判断采用短缓存，避免高频调用每次都同步查询网卡状态。
        /// 只有计算机确认当前没有可用网络时才返回 false。
        /// </summary>
        internal static bool IsComputerNetworkAvailableForRuntime()
        {
            // The cache is used only when it holds a real 0 or 1, has a probe time, and that probe
            // time is not in the future. The future check covers a clock moved backwards, which
            // would otherwise make a stale value look fresh.
            long nowTicks = DateTime.UtcNow.Ticks;
            int cached = Volatile.Read(ref _runtimeNetworkAvailable);
            long probedTicks = Interlocked.Read(ref _runtimeNetworkProbeUtcTicks);
            if ((cached == 0 || cached == 1) && probedTicks > 0 && nowTicks >= probedTicks)
            {
                long age = nowTicks - probedTicks;
                // Example: probe at tick 1,000,000,000 and a call at 1,005,000,000 gives an age of
                // 5,000,000 ticks (0.5 s), which is within the 7,500,000 limit, so the cached
                // answer is returned.
                if (age <= TimeSpan.FromMilliseconds(RuntimeNetworkCacheMilliseconds).Ticks)
                    return cached == 1;
            }

            try
            {
                // A fresh probe refreshes both the value and the timestamp, so the next 750 ms of
                // callers reuse it.
                bool available = NetworkInterface.GetIsNetworkAvailable();
                Interlocked.Exchange(ref _runtimeNetworkAvailable, available ? 1 : 0);
                Interlocked.Exchange(ref _runtimeNetworkProbeUtcTicks, nowTicks);
                return available;
            }
            catch
            {
                // A probe that throws counts as no network and is not cached, so the next call
                // probes again.
                return false;
            }
        }

        /// <summary>
        /// Returns MinValue while the stored value is 0 (network up or never disconnected) and for
        /// any out-of-range tick value.
        /// </summary>
        internal static DateTime GetLastRuntimeNetworkDisconnectedUtc()
        {
            try
            {
                long ticks = Interlocked.Read(ref _lastRuntimeNetworkDisconnectedUtcTicks);
                return ticks <= DateTime.MinValue.Ticks || ticks >= DateTime.MaxValue.Ticks
                    ? DateTime.MinValue
                    : new DateTime(ticks, DateTimeKind.Utc);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        public static void Start()
        {
            // Runs on every call, before the one-time latch, so each business entry point also
            // makes sure the integrity guard is running.
            try { SaAuthorizationIntegrityGuard.Start(); } catch { }
            // Only the first caller continues; later calls return here and do not create duplicate
            // timers or event subscriptions.
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;

            try
            {
                // Seeds the network cache and, when offline at startup, the disconnect time, so
                // the first deadline scheduling already knows whether to count the offline budget.
                bool initialNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
                Interlocked.Exchange(ref _runtimeNetworkAvailable, initialNetworkAvailable ? 1 : 0);
                Interlocked.Exchange(ref _runtimeNetworkProbeUtcTicks, DateTime.UtcNow.Ticks);
                if (!initialNetworkAvailable)
                    Interlocked.Exchange(ref _lastRuntimeNetworkDisconnectedUtcTicks, DateTime.UtcNow.Ticks);
            }
            catch
            {
                // On a failed probe the cache is set to offline but no probe time is written, so
                // the next runtime query probes again.
                Interlocked.Exchange(ref _runtimeNetworkAvailable, 0);
            }

            // 主后台心跳：启动 3 秒后首次检查，之后每 60 秒一次。
            _timer = new Timer(delegate(object _)
            {
                CheckNowFireAndForget(false);
            }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(60));

            // 离线票据到期点单独调度，和主后台心跳解耦。
            _offlineDeadlineTimer = new Timer(delegate(object _) { OfflineDeadlineTimerTick(); }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // Passing null makes ScheduleOfflineDeadlineTimer evaluate the local license itself.
            // The timer must already exist at this point, because that method returns early while
            // _offlineDeadlineTimer is null.
            ScheduleOfflineDeadlineTimer(null);

            try
            {
                // Subscribed after both timers exist because the handler re-arms
                // _offlineDeadlineTimer; a failed subscription only loses the instant reaction to
                // network changes.
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            }
            catch            {
            }
            // Runs only on the first successful Start, together with queuing the current signed
            // license directive.
            try { SaClientIssueReporter.KickUploadIfNeeded(); } catch { }
            try { SaAuthorizationDirectiveCoordinator.QueueCurrentSignedLicenseDirective("authorization-restored"); } catch { }
        }

        /// <summary>
        /// Updates the network cache first, so the ScheduleOfflineDeadlineTimer calls below read
        /// the new state within the 750 ms cache window instead of probing again.
        /// </summary>
        private static void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e == null) return;
            Interlocked.Exchange(ref _runtimeNetworkAvailable, e.IsAvailable ? 1 : 0);
            Interlocked.Exchange(ref _runtimeNetworkProbeUtcTicks, DateTime.UtcNow.Ticks);
            // Going online clears the disconnect time to 0; going offline stamps it with the
            // current UTC time.
            if (e.IsAvailable)
                Interlocked.Exchange(ref _lastRuntimeNetworkDisconnectedUtcTicks, 0);
            else
                Interlocked.Exchange(ref _lastRuntimeNetworkDisconnectedUtcTicks, DateTime.UtcNow.Ticks);
            try { SaAuthorizationIntegrityGuard.RequestBackgroundValidation(); } catch { }
            // When the link drops, the deadline timer is re-armed from the local license's
            // remaining offline budget, because the cache now says offline. No server check is
            // attempted.
            if (!e.IsAvailable)
            {
                try { ScheduleOfflineDeadlineTimer(SaLicenseClient.EvaluateLocalOfflineLicense()); }
                catch { }
                return;
            }
            // A permanent integrity lock stops recovery here; only the offline-side rescheduling
            // above still happens.
            if (SaAuthorizationIntegrityGuard.IsPermanentlyLocked) return;

            try
            {
                // With the cache now online, rescheduling follows the account authorization expiry
                // instead of the offline budget.
                try { ScheduleOfflineDeadlineTimer(SaLicenseClient.EvaluateLocalOfflineLicense()); } catch { }
                // 网络恢复时清除退避和节流，立即发起一次检查。
                ClearStatusCheckBackoff();
                // Zeroing every attempt stamp and the recovery counter lets the forced check below
                // pass the status, offline-proof and signed-lease throttles immediately.
                Interlocked.Exchange(ref _lastStatusCheckAttemptUtcTicks, 0);
                Interlocked.Exchange(ref _lastOfflineProofProbeUtcTicks, 0);
                Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, 0);
                Interlocked.Exchange(ref _offlineLockedRecoveryAttempt, 0);

                // Does nothing if another check is already running, since CheckNowFireAndForget
                // holds a single-flight latch.
                CheckNowFireAndForget(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks the start of a user login. Results of any background check already in flight
        /// become stale through the epoch bump, and new checks are held off by the suspend flag and
        /// a 120-second deadline.
        /// </summary>
        public static void BeginLoginOrAuthorization()
        {
            try
            {
                // The epoch is bumped first, so a check awaiting the network when the login starts
                // will see a different epoch and discard its reply.
                Interlocked.Increment(ref _authorizationFlowEpoch);
                SaAuthorizationIntegrityGuard.BeginFreshAuthorizationTransaction();
                // This flag alone keeps IsSuspended true until EndLoginOrAuthorization clears it,
                // even after the 120-second deadline has passed.
                Interlocked.Exchange(ref _loginOrAuthorizationActive, 1);
                // 登录或授权请求可能持续较久，在结果落定前挂起后台检查。
                Interlocked.Exchange(ref _suspendUntilUtcTicks, DateTime.UtcNow.AddSeconds(120).Ticks);

                // 登录动作是用户主动触发，清除之前的锁定状态。
                Interlocked.Exchange(ref _revoked, 0);
                // Revoked, offline-locked and notified are all reset, so a fresh lock after the
                // login can raise its popup again.
                Interlocked.Exchange(ref _offlineLocked, 0);
                Interlocked.Exchange(ref _notified, 0);

                Interlocked.Exchange(ref _lastManualNoticeUtcTicks, 0);
                Interlocked.Exchange(ref _offlineRuntimeNoticeShown, 0);
                Interlocked.Exchange(ref _lastOfflineRuntimeNoticeUtcTicks, 0);

                Interlocked.Exchange(ref _offlineRevalidationStartedUtcTicks, 0);
                Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, 0);
                Interlocked.Exchange(ref _lastServerAllowedUtcTicks, 0);
                Interlocked.Exchange(ref _offlineLockedRecoveryAttempt, 0);

                _lastMessage = "正在登录并同步本机授权状态。";

                // 清除服务器回收标记。
                try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }
                // 登录期间暂停后台计时器，避免干扰。
                try
                {
                    // Only the heartbeat is paused; the deadline timer keeps running, but its tick
                    // re-arms itself every 2 seconds while suspended.
                    Timer t = _timer;
                    if (t != null) t.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                }
                catch { }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Always clears the active flag. On success the result still has to pass the integrity
        /// guard; on failure or cancel the suspend deadline is cut to 2 seconds and the heartbeat
        /// restarts.
        /// </summary>
        public static void EndLoginOrAuthorization(bool success)
        {
            try
            {
                Interlocked.Exchange(ref _loginOrAuthorizationActive, 0);
                SaAuthorizationIntegrityGuard.EndFreshAuthorizationTransaction(success);
                if (success)
                {
                    // A login the integrity guard rejects leaves the heartbeat paused and the
                    // 120-second suspend deadline in place, with the guard's reason as the
                    // message.
                    if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false))
                    {
                        _lastMessage = SaAuthorizationIntegrityGuard.LastReason;
                        try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", false); } catch { }
                        return;
                    }
                    // Repeats the integrity check, then clears the lock state, suspension and
                    // throttles and restarts the timers.
                    ResetAfterSuccessfulAuthorization();
                    return;
                }

                // 登录取消或失败也要恢复后台检查。
                Interlocked.Exchange(ref _suspendUntilUtcTicks, DateTime.UtcNow.AddSeconds(2).Ticks); // 取消后很快恢复后台保护
                try
                {
                    Timer t = _timer;
                    if (t != null) t.Change(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(60));
                }
                catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True while a login is active or until the suspend deadline passes. An exception reads as
        /// not suspended, so background protection is not blocked forever.
        /// </summary>
        private static bool IsSuspended()
        {
            try
            {
                // 登录/授权流程未结束时始终保持挂起。
                if (Volatile.Read(ref _loginOrAuthorizationActive) == 1)
                    return true;
                return Interlocked.Read(ref _suspendUntilUtcTicks) > DateTime.UtcNow.Ticks;
            }
            catch
            {
                return false;
            }
        }

        public static void ResetAfterSuccessfulAuthorization()
        {
            // Nothing is reset unless the integrity guard accepts the current authorization; on
            // failure the unlock flag is set to false and the reason is kept.
            if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false))
            {
                _lastMessage = SaAuthorizationIntegrityGuard.LastReason;
                try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", false); } catch { }
                return;
            }

            // Clearing the notice stamps lets the next lock or offline notice show at once instead
            // of waiting out the 5-second or 12-hour gaps.
            Interlocked.Exchange(ref _revoked, 0);
            Interlocked.Exchange(ref _offlineLocked, 0);
            Interlocked.Exchange(ref _notified, 0);
            Interlocked.Exchange(ref _lastLiveCheckUtcTicks, 0);
            Interlocked.Exchange(ref _lastManualNoticeUtcTicks, 0);
            Interlocked.Exchange(ref _offlineRuntimeNoticeShown, 0);
            Interlocked.Exchange(ref _lastOfflineRuntimeNoticeUtcTicks, 0);
            Interlocked.Exchange(ref _offlineRevalidationStartedUtcTicks, 0);

            // 显式登录成功给服务端成功响应，等价于一次服务器授权证明。
            DateTime now = DateTime.UtcNow;
            // Stamping the lease-refresh and server-allowed times with now starts the 60-second
            // lease retry gap and the 25-second and 75-second proof windows from this login.
            Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, now.Ticks);
            Interlocked.Exchange(ref _lastServerAllowedUtcTicks, now.Ticks);
            try { SaAuthorizationIntegrityGuard.RecordServerAllowedProofForRuntime(now); } catch { }
            try { SaAuthorizationIntegrityGuard.RecordSignedLeaseRefreshAcceptedForRuntime(now); } catch { }
            Interlocked.Exchange(ref _offlineLockedRecoveryAttempt, 0);

            // Zeroing the suspend deadline, status attempt, backoff and offline-proof stamps makes
            // the forced check below run right away.
            Interlocked.Exchange(ref _suspendUntilUtcTicks, 0);
            Interlocked.Exchange(ref _lastStatusCheckAttemptUtcTicks, 0);
            Interlocked.Exchange(ref _statusCheckBackoffUntilUtcTicks, 0);
            Interlocked.Exchange(ref _lastOfflineProofProbeUtcTicks, 0);

            // 登录成功后通知绑定客户端授权已恢复。
            try { SaCommercialBindingClient.NotifyAuthorizationRestored(); } catch { }

            _lastMessage = "服务器授权已确认，当前设备授权有效。";
            try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }
            try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }

            // Starts the timers if this is the first Start call; otherwise it only re-runs the
            // integrity guard start.
            Start();

            // 登录成功后让后台计时器 3 秒后触发一次检查，之后恢复 60 秒周期。
            try
            {
                Timer t = _timer;
                // Restores the heartbeat that BeginLoginOrAuthorization paused: first tick in 3
                // seconds, then every 60 seconds.
                if (t != null) t.Change(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(60));
            }
            catch { }
            // Re-arms the deadline timer from a fresh evaluation of the local license, because the
            // login may have written a new one.
            ScheduleOfflineDeadlineTimer(null);

            // Forced, and the status stamp is 0 here, so the check runs immediately if a cached
            // session token or a local license proof exists.
            RequestBackgroundCheckIfNeeded(true);
            try { SaClientIssueReporter.KickUploadIfNeeded(); } catch { }
        }

        /// <summary>
        /// 后台刷新收到服务器授权证明后，统一清除软锁与回收状态并提交在线证明；
        /// 只有本地契约确实更新时才记录签名租约刷新。
        /// </summary>
        private static void CompleteBackgroundAuthorizationRefresh(bool durableContractUpdated)
        {
            // Shared finish step for a background refresh that the server accepted. It clears the
            // locks, records the new proof and restores the UI session, but does nothing except
            // record the reason when the integrity guard still refuses.
            if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false))
            {
                _lastMessage = SaAuthorizationIntegrityGuard.LastReason;
                try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", false); } catch { }
                return;
            }

            long now = DateTime.UtcNow.Ticks;
            Interlocked.Exchange(ref _revoked, 0);
            Interlocked.Exchange(ref _offlineLocked, 0);
            Interlocked.Exchange(ref _notified, 0);
            // Unlike ResetAfterSuccessfulAuthorization, the attempt stamps are set to now rather
            // than 0, so the throttles hold off the next status check for 55 seconds and the next
            // probe for 60.
            Interlocked.Exchange(ref _lastLiveCheckUtcTicks, now);
            Interlocked.Exchange(ref _lastManualNoticeUtcTicks, 0);
            Interlocked.Exchange(ref _offlineRuntimeNoticeShown, 0);
            Interlocked.Exchange(ref _lastOfflineRuntimeNoticeUtcTicks, 0);
            Interlocked.Exchange(ref _offlineRevalidationStartedUtcTicks, 0);
            Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, now);
            Interlocked.Exchange(ref _lastStatusCheckAttemptUtcTicks, now);
            Interlocked.Exchange(ref _lastOfflineProofProbeUtcTicks, now);
            Interlocked.Exchange(ref _statusCheckBackoffUntilUtcTicks, 0);

            DateTime nowUtc = new DateTime(now, DateTimeKind.Utc);
            Interlocked.Exchange(ref _lastServerAllowedUtcTicks, now);
            try { SaAuthorizationIntegrityGuard.RecordServerAllowedProofForRuntime(nowUtc); } catch { }
            // A lease refresh is recorded only when the refresh actually wrote a license; a
            // successful call that changed nothing records only the server proof.
            if (durableContractUpdated)
            {
                try { SaAuthorizationIntegrityGuard.RecordSignedLeaseRefreshAcceptedForRuntime(nowUtc); } catch { }
            }
            Interlocked.Exchange(ref _offlineLockedRecoveryAttempt, 0);
            Interlocked.Exchange(ref _suspendUntilUtcTicks, 0);

            try { SaCommercialBindingClient.NotifyAuthorizationRestored(); } catch { }

            _lastMessage = "服务器授权已确认，当前设备授权有效。";
            try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }
            try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }

            // Puts the cached email back into the in-memory session if the UI lost it, so the UI
            // does not show a logged-out state after a background recovery.
            RestoreUiSessionMirrorFromVerifiedCachedSession();

            // Ensures the timers exist; this path can run before any explicit Start when a check
            // began from a business entry point.
            Start();
            ScheduleOfflineDeadlineTimer(null);
            try { SaAuthorizationDirectiveCoordinator.QueueCurrentSignedLicenseDirective("background-authorization-restored"); } catch { }
            try { SaClientIssueReporter.KickUploadIfNeeded(); } catch { }
        }

        /// <summary>
        /// 本地离线授权仍有效时恢复内存中的业务放行状态。
        /// 本方法不创建票据，也不改变服务器回收判断。
        /// </summary>
        public static bool TryAllowLocalOfflineRuntime(IWin32Window owner, bool notify)
        {
            try
            {
                // Integrity comes first; when it fails, the local license is not even evaluated.
                if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(owner, notify))
                    return false;

                SaLicenseClient.OfflineLicenseDecision decision = null;
                try { decision = SaLicenseClient.EvaluateLocalOfflineLicense(); } catch { }
                // Returns false when the local license is missing or no longer allowed; in that
                // case the flags are left untouched.
                if (!RestoreOfflineGraceIfStillAllowed(decision, notify))
                    return false;

                try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
                try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }
                // Reports the offline allowance with the decision's own message when one exists.
                try { SaClientIssueReporter.ReportAuthIssue("warn", "OFFLINE_RUNTIME_ALLOWED", "auth.offline", "QuantumRevocationGuard", decision == null ? "本地离线授权放行。" : decision.Message, "/api/device/status", null); } catch { }

                return true;
            }
            catch
            {
                // Any exception falls back to the verified snapshot, which allows work only when
                // the machine reports no network.
                return TryPreserveVerifiedOfflineSnapshotOnTransientFailure();
            }
        }

        /// <summary>
        /// 业务点的无弹窗准入判断：只读取当前锁定状态，不做同步网络请求，
        /// 需要时在后台触发一次检查。
        /// </summary>
        internal static bool TryFastBusinessAllowedNoPrompt()
        {
            // Performs no prompt and no synchronous network call; it only reads flags and may
            // queue a throttled background check.
            Start();
            try
            {
                if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false))
                    return false;
                // Either lock flag denies at once. Unlike EnsureBusinessAllowed, an offline lock
                // is not re-evaluated here.
                if (Volatile.Read(ref _revoked) == 1 || Volatile.Read(ref _offlineLocked) == 1)
                    return false;
                RequestBackgroundCheckIfNeeded(false);
                // The flag is read again because the queued check runs synchronously up to its
                // first pending await and may already have marked revocation.
                return Volatile.Read(ref _revoked) == 0;
            }
            catch
            {
                return TryPreserveVerifiedOfflineSnapshotOnTransientFailure();
            }
        }

        /// <summary>
        /// Order matters: integrity, then revocation (with a popup), then offline-lock recovery,
        /// then a normal-rate background check and a second revocation read.
        /// </summary>
        public static bool EnsureBusinessAllowed(IWin32Window owner)
        {
            Start();
            if (!EnsureAuthorizationIntegrityForBusiness(owner, false)) return false;
            if (!EnsureNotRevoked(owner)) return false;
            if (!EnsureOfflineLockRecoveredIfNeeded(owner)) return false;

            // 普通业务是高频路径：只在节流允许时触发后台检查。
            RequestBackgroundCheckIfNeeded(false);
            // The second revocation read catches a revocation recorded while the steps above ran.
            return EnsureNotRevoked(owner);
        }

        /// <summary>
        /// 严格模式：业务核心点击前先做一次服务器状态和离线额度确认。
        /// </summary>
        public static bool EnsureBusinessAllowedStrict(IWin32Window owner)
        {
            Start();
            if (!EnsureAuthorizationIntegrityForBusiness(owner, true)) return false;
            if (!EnsureNotRevoked(owner))
                return false;

            if (!EnsureOfflineLockRecoveredIfNeeded(owner))
                return false;

            RequestBackgroundCheckIfNeeded(true);
            return EnsureNotRevoked(owner);
        }

        /// <summary>
        /// Returns the integrity guard's verdict. A rejection keeps the guard's reason, or a fixed
        /// text when the reason is blank.
        /// </summary>
        private static bool EnsureAuthorizationIntegrityForBusiness(IWin32Window owner, bool notify)
        {
            try
            {
                if (SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(owner, notify))
                    return true;
                _lastMessage = SaAuthorizationIntegrityGuard.LastReason;
                if (string.IsNullOrWhiteSpace(_lastMessage))
                    _lastMessage = "授权完整性检查未通过，业务功能已锁定。";
                return false;
            }
            catch (Exception ex)
            {
                // An exception is treated as transient: the reason is logged, and work is allowed
                // only when the machine is offline and a verified local snapshot allows it.
                _lastMessage = "授权完整性检查出现瞬时异常：" + ex.Message;
                try { SaBinaryBlackBoxLog.RecordException("Auth", "BusinessGate.IntegrityException", ex); } catch { }
                // 瞬时异常时仅在已验签的离线快照有效时放行。
                return TryPreserveVerifiedOfflineSnapshotOnTransientFailure();
            }
        }

        /// <summary>
        /// Fast exit when not offline-locked. Otherwise the local license is tried, then an online
        /// check is pushed, then the license is tried once more before a revalidation window or a
        /// deadline lock is applied.
        /// </summary>
        private static bool EnsureOfflineLockRecoveredIfNeeded(IWin32Window owner)
        {
            if (Volatile.Read(ref _offlineLocked) != 1) return true;
            if (SaAuthorizationIntegrityGuard.IsPermanentlyLocked) return false;

            SaLicenseClient.OfflineLicenseDecision decision = null;
            try { decision = SaLicenseClient.EvaluateLocalOfflineLicense(); } catch { }
            // Still valid offline grace clears the soft lock and returns true, with notify set so
            // the user may see the offline notice.
            if (RestoreOfflineGraceIfStillAllowed(decision, true)) return true;

            try
            {
                // A forced check only makes sense when the network is up; backoff is cleared so it
                // is not skipped.
                if (IsComputerNetworkAvailableForRuntime())
                {
                    ClearStatusCheckBackoff();
                    RequestBackgroundCheckIfNeeded(true);
                }
            }
            catch { }

            // Evaluated again in case the check above finished synchronously and rewrote the local
            // license.
            try { decision = SaLicenseClient.EvaluateLocalOfflineLicense(); } catch { }
            if (RestoreOfflineGraceIfStillAllowed(decision, true)) return true;
            // A revalidation window re-marks the lock and pushes a check, but the business action
            // is still denied while the online check runs.
            if (TryAllowOfflineRevalidationWindow(decision)) return false;

            // Reached when the license is neither allowed nor in the revalidation state, so the
            // lock is applied with the deadline message.
            MarkOfflineDeadlineLocked(decision, "离线校验期限已到，正在等待联网自动重新校验。");
            RequestBackgroundCheckIfNeeded(true);
            return false;
        }

        /// <summary>
        /// Evaluates the local offline policy for a business gate. Allowed restores grace; missing,
        /// expired or revalidation-required decisions try an online probe or window before locking;
        /// other refusals keep the decision's text and push a check.
        /// </summary>
        private static bool EnsureOfflinePolicyStillValid(IWin32Window owner)
        {
            try
            {
                SaLicenseClient.OfflineLicenseDecision decision = SaLicenseClient.EvaluateLocalOfflineLicense();
                if (RestoreOfflineGraceIfStillAllowed(decision, false))
                    return true;

                if (decision == null)
                {
                    _lastMessage = "本地离线授权状态不可用，业务功能已暂时锁定并等待后台重新校验。";
                    RequestBackgroundCheckIfNeeded(true);
                    return false;
                }

                if (!decision.Allowed)
                {
                    // Revalidation-required and expired-authorization decisions both go through
                    // the online probe first, because a server answer may clear them.
                    if (IsOfflineRevalidationRequired(decision) || string.Equals(decision.Reason, "AUTHORIZATION_EXPIRED", StringComparison.OrdinalIgnoreCase))
                    {
                        // When the probe starts, the action is denied while the server is asked;
                        // the lock is not applied yet.
                        if (TryBeginOnlineDeadlineProbe(decision))
                            return false;

                        if (TryAllowOfflineRevalidationWindow(decision))
                            return false;

                        MarkOfflineDeadlineLocked(decision, "离线校验期限已到，正在等待联网自动重新校验。");
                    }
                    else
                    {
                        // Message priority: the decision's message, then its reason code with a
                        // prefix, then a fixed text.
                        _lastMessage = !string.IsNullOrWhiteSpace(decision.Message)
                            ? decision.Message
                            : (!string.IsNullOrWhiteSpace(decision.Reason) ? "本地授权检查未通过：" + decision.Reason : "本地授权检查未通过，业务功能已锁定。");
                        RequestBackgroundCheckIfNeeded(true);
                    }
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _lastMessage = "本地授权检查出现瞬时异常：" + ex.Message;
                try { SaBinaryBlackBoxLog.RecordException("Auth", "OfflinePolicy.BusinessGateException", ex); } catch { }
                RequestBackgroundCheckIfNeeded(true);
                // Exceptions push a forced check and then defer to the offline snapshot fallback.
                return TryPreserveVerifiedOfflineSnapshotOnTransientFailure();
            }
        }

        /// <summary>
        /// 本机确实没有网络时，若已有快照证明本地授权有效，则不把异常当作回收。
        /// 该路径只读取既有快照，不会创建 sa.license.json。
        /// </summary>
        private static bool TryPreserveVerifiedOfflineSnapshotOnTransientFailure()
        {
            // Lets work go on during a transient failure only when the machine really has no
            // network, the integrity guard is not permanently locked, and the fast offline
            // decision is initialized, allowed and backed by a local license.
            try
            {
                // 有可用网络时，异常不视为本机离线。
                if (IsComputerNetworkAvailableForRuntime())
                    return false;
                if (SaAuthorizationIntegrityGuard.IsPermanentlyLocked)
                    return false;

                SaAuthorizationIntegrityGuard.FastOfflineDecision decision;
                // Every one of these conditions must hold; any missing piece returns false and the
                // caller denies.
                if (!SaAuthorizationIntegrityGuard.TryGetFastOfflineDecision(out decision)) return false;
                if (decision == null || !decision.Initialized || !decision.Allowed) return false;
                if (!decision.HasLocalLicense) return false;

                // Clears both lock flags and the revoked data flag, but leaves the license files
                // and notice state alone.
                Interlocked.Exchange(ref _offlineLocked, 0);
                Interlocked.Exchange(ref _revoked, 0);
                try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); }
                catch { }
                try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); }
                catch { }

                // Queues a normal-rate check so a live server answer can confirm or overturn this
                // offline allowance later.
                RequestBackgroundCheckIfNeeded(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when not revoked. A revoked caller always gets false, with at most one
        /// warning box per 5 seconds.
        /// </summary>
        public static bool EnsureNotRevoked(IWin32Window owner)
        {
            if (!IsRevoked) return true;

            long nowTicks = DateTime.UtcNow.Ticks;
            long lastTicks = Interlocked.Read(ref _lastManualNoticeUtcTicks);

            // 5 秒内不重复弹出提示。
            if (lastTicks > 0)
            {
                // Example: a box shown 3 seconds ago gives an elapsed time of 3.0, which is below
                // 5.0, so this call denies silently.
                TimeSpan elapsed = new TimeSpan(nowTicks - lastTicks);
                if (elapsed.TotalSeconds < 5.0) return false;
            }

            // Stamped before showing the modal box, so other callers within the next 5 seconds
            // skip it instead of stacking boxes.
            Interlocked.Exchange(ref _lastManualNoticeUtcTicks, nowTicks);
            try
            {
                MessageBox.Show(
                    owner,
                    _lastMessage,
                    "授权已失效",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Outcome of one license refresh attempt. Success and HardRevoked are never both set;
        /// neither set means a soft failure described by Message.
        /// </summary>
        private sealed class AuthorizationRefreshProbeResult
        {
            public bool Success;
            public bool HardRevoked;
            /// <summary>
            /// True only when the successful refresh call reported that it wrote a license, which
            /// decides whether a lease refresh gets recorded.
            /// </summary>
            public bool DurableContractUpdated;
            public string Message;
        }

        /// <summary>
        /// Tries an offline-proof refresh first and then, when a session token exists, a session
        /// refresh. It stops at the first success or hard revocation, and it never marks revocation
        /// itself.
        /// </summary>
        private static async Task<AuthorizationRefreshProbeResult> ProbeRefreshLicenseWithCurrentSessionAsync()
        {
            AuthorizationRefreshProbeResult probe = new AuthorizationRefreshProbeResult();

            try
            {
                // Reloads the persisted auth state so the token and email read next match the
                // stored session, not stale memory.
                QuantumAuthState.Reload();

                string token = QuantumAuthState.Token;
                string email = QuantumAuthState.Email;
                int preferredOfflineGraceDays = SaLicenseClient.GetPreferredOfflineGraceDays();

                // The offline-proof refresh runs even when a token exists, using the email and an
                // empty list as its second argument.
                SaLicenseFetchResult offlineResult =
                    await SaLicenseClient.RefreshLicenseWithOfflineProofAsync(
                        email,
                        new string[0],
                        null,
                        preferredOfflineGraceDays).ConfigureAwait(false);

                if (offlineResult != null && offlineResult.Ok)
                {
                    // A server success still fails the probe when the integrity guard rejects the
                    // resulting authorization state.
                    if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false))
                    {
                        probe.Message = SaAuthorizationIntegrityGuard.LastReason;
                        return probe;
                    }
                    try
                    {
                        // 刷新成功后恢复当前登录态。
                        if (!string.IsNullOrWhiteSpace(token) || !string.IsNullOrWhiteSpace(email))
                            QuantumAuthState.SetLoggedIn(token, email);
                    }
                    catch
                    {
                    }

                    try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
                    try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }

                    probe.Success = true;
                    probe.DurableContractUpdated = offlineResult.LicenseWritten;
                    return probe;
                }

                if (offlineResult != null && SaLicenseClient.IsHardRevocationResponse(
                        offlineResult.StatusCode, offlineResult.ResponseBody, offlineResult.Error))
                {
                    probe.HardRevoked = true;
                    // Message priority: the client error, then the server's JSON "message", then a
                    // fixed revocation text.
                    probe.Message = FirstNonEmpty(
                        offlineResult.Error,
                        ExtractServerMessage(offlineResult.ResponseBody),
                        "当前账号或设备授权已被后台回收。");
                    return probe;
                }

                // 离线证明刷新未成功时，用当前会话再试一次。
                if (!string.IsNullOrWhiteSpace(token))
                {
                    // Second chance, using the session token and email, after the offline-proof
                    // refresh neither succeeded nor was a hard revocation.
                    SaLicenseFetchResult result = await SaLicenseClient.RefreshLicenseWithSessionAsync(token, email, null, preferredOfflineGraceDays).ConfigureAwait(false);
                    if (result != null && result.Ok)
                    {
                        if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false))
                        {
                            probe.Message = SaAuthorizationIntegrityGuard.LastReason;
                            return probe;
                        }
                        try { QuantumAuthState.SetLoggedIn(token, email); } catch { }
                        try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
                        try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }
                        probe.Success = true;
                        probe.DurableContractUpdated = result.LicenseWritten;
                        return probe;
                    }

                    if (result != null && SaLicenseClient.IsHardRevocationResponse(
                            result.StatusCode, result.ResponseBody, result.Error))
                    {
                        probe.HardRevoked = true;
                        probe.Message = FirstNonEmpty(
                            result.Error,
                            ExtractServerMessage(result.ResponseBody),
                            "当前账号或设备授权已被后台回收。");
                        return probe;
                    }
                }

                // The fallback text comes from the offline-proof result only, and uses its raw
                // response body rather than the extracted message.
                probe.Message = FirstNonEmpty(
                    offlineResult == null ? null : offlineResult.Error,
                    offlineResult == null ? null : offlineResult.ResponseBody,
                    "授权刷新未通过。");
                return probe;
            }
            catch (Exception ex)
            {
                // Network or parsing exceptions become a soft failure with the exception text;
                // Success and HardRevoked stay false.
                probe.Message = "联网刷新授权异常：" + ex.Message;
                return probe;
            }
        }

        /// <summary>
        /// 服务器明确回收时才把插件锁死；其他刷新失败都属于软态。
        /// </summary>
        private static async Task<AuthorizationRefreshProbeResult> TryRefreshLicenseWithCurrentSessionAsync()
        {
            // Same as the probe, except that a hard revocation is applied at once through
            // MarkRevoked before the result is returned.
            AuthorizationRefreshProbeResult probe = await ProbeRefreshLicenseWithCurrentSessionAsync().ConfigureAwait(false);
            if (probe.HardRevoked)
                MarkRevoked(probe.Message);
            return probe;
        }

        private static bool IsLoginRequiredStatus(SaLicenseClient.DeviceStatusResult status)
        {
            if (status == null) return false;
            // HTTP 401 alone counts as login required; otherwise the reason text is trimmed and
            // compared without case.
            if (status.StatusCode == 401) return true;

            string reason = (status.Reason ?? "").Trim();
            return string.Equals(reason, "LOGIN_REQUIRED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "UNAUTHORIZED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "HTTP 401", StringComparison.OrdinalIgnoreCase);
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Returns the first non-blank value, trimmed. Example: (null, "  ", " x ") gives "x";
            // all blank gives "".
            if (values == null) return "";
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i])) return values[i].Trim();
            }
            return "";
        }

        private static void RequestBackgroundCheckIfNeeded(bool force)
        {
            try
            {
                if (IsSuspended()) return; // 登录弹窗窗口内不做后台检查，避免标志被并发检查覆盖
                if (IsRevoked) return; // 已确认服务器回收时，不再执行本地离线自锁判断
                string token;
                string email;
                // A session counts only if a cached session exists and its token is not blank.
                bool hasCachedSession =
                    QuantumAuthState.TryGetCachedSession(out token, out email) &&
                    !string.IsNullOrWhiteSpace(token);

                // 有本地离线票据时，即使没有缓存会话也要联网刷新票据。
                if (!hasCachedSession && !HasLocalLicenseProof())
                    return;

                // These two checks only read the throttle stamps; the attempt is recorded later
                // inside CheckNowAsync or CheckOfflineProofRevocationAsync.
                if (hasCachedSession && !ShouldRequestStatusCheckNow(force))
                    return;
                if (!hasCachedSession && !ShouldRequestOfflineProofProbeNow(force))
                    return;

                // 后台检查采用 fire-and-forget，不阻塞调用方。
                CheckNowFireAndForget(force);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Treats sa.license.json in the application base directory as proof only when it is longer
        /// than 32 bytes, so an empty or stub file does not count.
        /// </summary>
        private static bool HasLocalLicenseProof()
        {
            try
            {
                string licensePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sa.license.json");
                return File.Exists(licensePath) && new FileInfo(licensePath).Length > 32L;
            }
            catch { return false; }
        }

        private static bool ShouldRequestOfflineProofProbeNow(bool force)
        {
            try
            {
                long lastTicks = Interlocked.Read(ref _lastOfflineProofProbeUtcTicks);
                // No recorded probe means one may run now.
                if (lastTicks <= 0) return true;
                double minSeconds = force ? OfflineProofProbeForceMinSeconds : OfflineProofProbeNormalMinSeconds;
                // Example: a probe 40 seconds ago passes when forced (40 ≥ 5) and is refused when
                // not forced (40 < 60).
                return new TimeSpan(DateTime.UtcNow.Ticks - lastTicks).TotalSeconds >= minSeconds;
            }
            catch { return true; }
        }

        /// <summary>
        /// Checks and then stamps as two separate steps, so two threads can both pass; the
        /// _checking latch above usually prevents that.
        /// </summary>
        private static bool TryMarkOfflineProofProbeAttempt(bool force)
        {
            if (!ShouldRequestOfflineProofProbeNow(force)) return false;
            Interlocked.Exchange(ref _lastOfflineProofProbeUtcTicks, DateTime.UtcNow.Ticks);
            return true;
        }

        private static bool ShouldRequestStatusCheckNow(bool force)
        {
            try
            {
                // An active backoff blocks even forced checks; only ClearStatusCheckBackoff lifts
                // it early.
                if (IsStatusCheckBackedOff()) return false;

                long lastTicks = Interlocked.Read(ref _lastStatusCheckAttemptUtcTicks);
                if (lastTicks <= 0) return true;

                // Example: last attempt 30 seconds ago, forced gives 30 ≥ 5 and runs, normal gives
                // 30 < 55 and is skipped.
                double minSeconds = force ? StatusCheckForceMinSeconds : StatusCheckNormalMinSeconds;
                TimeSpan elapsed = new TimeSpan(DateTime.UtcNow.Ticks - lastTicks);
                return elapsed.TotalSeconds >= minSeconds;
            }
            catch { return true; }
        }

        private static bool TryMarkStatusCheckAttempt(bool force)
        {
            try
            {
                // Stamps the attempt only after the throttle allows it; an exception lets the
                // check run.
                if (!ShouldRequestStatusCheckNow(force)) return false;
                Interlocked.Exchange(ref _lastStatusCheckAttemptUtcTicks, DateTime.UtcNow.Ticks);
                return true;
            }
            catch { return true; }
        }

        private static bool IsStatusCheckBackedOff()
        {
            try
            {
                long until = Interlocked.Read(ref _statusCheckBackoffUntilUtcTicks);
                return until > DateTime.UtcNow.Ticks;
            }
            catch { return false; }
        }

        /// <summary>
        /// Extends the backoff but never shortens it. Example: 50 seconds remain and a 15-second
        /// request computes an earlier end, so the 50-second end is kept.
        /// </summary>
        private static void SetStatusCheckBackoff(double seconds)
        {
            try
            {
                if (seconds <= 0) return;
                long until = DateTime.UtcNow.AddSeconds(seconds).Ticks;
                long old = Interlocked.Read(ref _statusCheckBackoffUntilUtcTicks);
                if (until > old) Interlocked.Exchange(ref _statusCheckBackoffUntilUtcTicks, until);
            }
            catch { }
        }

        private static void ClearStatusCheckBackoff()
        {
            try { Interlocked.Exchange(ref _statusCheckBackoffUntilUtcTicks, 0); }
            catch { }
        }

        /// <summary>
        /// 后台状态检查，同一时间只运行一个；异常不影响本地离线授权。
        /// </summary>
        private static async void CheckNowFireAndForget(bool force)
        {
            // A request arriving while a check runs is dropped, not queued; the next tick or
            // request will try again.
            if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0) return;
            try
            {
                await CheckNowAsync(force).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                // Released in finally, so even a thrown exception frees the latch for the next
                // check.
                Interlocked.Exchange(ref _checking, 0);
            }
        }

        /// <summary>
        /// One background check. It reads the session token, asks the server for device status, and
        /// routes the answer into the allowed, hard revocation, login required or soft block
        /// branch; without a token it falls back to the offline-proof refresh.
        /// </summary>
        private static async Task CheckNowAsync(bool force)
        {
            if (IsSuspended()) return; // 登录弹窗窗口内，绝不能把标志覆盖掉

            // Captured before any await so every later comparison detects a login that started
            // while the request was out.
            long requestAuthorizationEpoch = Interlocked.Read(ref _authorizationFlowEpoch);

            if (SaAuthorizationIntegrityGuard.IsPermanentlyLocked) return;

            // A confirmed revocation stays in force and is not re-checked here; only an offline
            // lock that coexists with it lets the check go on.
            if (IsRevoked && Volatile.Read(ref _offlineLocked) == 0) return;

            QuantumAuthState.Reload();

            string token = QuantumAuthState.Token;
            // Without a token the offline-proof path runs, and an offline lock forces it so
            // recovery is not held back by the 60-second probe throttle.
            if (string.IsNullOrWhiteSpace(token))
            {
                // 没有会话令牌时只凭本地离线票据刷新；离线锁定时强制刷新。
                bool offlineLockedEntry = Volatile.Read(ref _offlineLocked) == 1;
                await CheckOfflineProofRevocationAsync(force || offlineLockedEntry).ConfigureAwait(false);
                return;
            }

            // 状态检查节流。
            if (!TryMarkStatusCheckAttempt(force)) return;

            // The preferred grace days travel with the status request.
            int preferredOfflineGraceDays = SaLicenseClient.GetPreferredOfflineGraceDays();
            // Only this await can take long; everything after it rechecks that the login epoch and
            // token are unchanged.
            SaLicenseClient.DeviceStatusResult status =
                await SaLicenseClient.CheckCurrentDeviceStatusAsync(token, preferredOfflineGraceDays).ConfigureAwait(false);

            // 请求期间若开始了新的登录流程或会话已变化，丢弃本次结果。
            if (IsSuspended() ||
                requestAuthorizationEpoch != Interlocked.Read(ref _authorizationFlowEpoch) ||
                !string.Equals(token, QuantumAuthState.Token, StringComparison.Ordinal))
                return;

            // A null status ends the check without touching any state.
            if (status == null) return;

            // 处理状态结果中附带的签名指令。
            try
            {
                // The signed directive carried in the status reply is applied first, because a
                // forced logout makes the rest of the result irrelevant.
                SaAuthorizationDirectiveCoordinator.ProcessResult directiveResult =
                    SaAuthorizationDirectiveCoordinator.ProcessSignedDirectiveEnvelope(
                        status.SignedDirectiveEnvelope,
                        null,
                        false,
                        "device-status");
                // The coordinator already handled the logout, so no further flags are changed
                // here.
                if (directiveResult == SaAuthorizationDirectiveCoordinator.ProcessResult.ForceLoggedOut)
                    return;
                // A deferred directive queues the current signed license directive for a later
                // attempt.
                if (directiveResult == SaAuthorizationDirectiveCoordinator.ProcessResult.Deferred)
                    SaAuthorizationDirectiveCoordinator.QueueCurrentSignedLicenseDirective("device-status-pending");
                string forceLogoutMessage;
                // The status itself may also demand a logout; ForceLogoutFromServer decides
                // whether to defer it while offline.
                if (SaAuthorizationDirectiveCoordinator.ShouldForceLogoutFromStatus(status, out forceLogoutMessage))
                {
                    ForceLogoutFromServer(forceLogoutMessage);
                    return;
                }
            }
            catch { }

            // 0 表示网络不可用/服务端暂不可达：低频重试，不立即判定设备被删除。
            if (status.StatusCode == 0)
            {
                // Status 0 means the server could not be reached. Backoff is 15 seconds while
                // offline-locked (to recover quickly) and 60 seconds otherwise.
                SetStatusCheckBackoff(Volatile.Read(ref _offlineLocked) == 1 ? OfflineLockedRecoveryBackoffSeconds : StatusCheckNetworkFailureBackoffSeconds);
                SaLicenseClient.OfflineLicenseDecision localDecision = SaLicenseClient.EvaluateLocalOfflineLicense();
                // An allowed local license keeps work running, and the unreachable server is only
                // reported as a warning.
                if (localDecision != null && localDecision.Allowed)
                {
                    ClearOfflineSoftLock();
                    try { SaClientIssueReporter.ReportAuthIssue("warn", "AUTH_SERVER_UNREACHABLE_OFFLINE_ALLOWED", "auth.offline", "QuantumRevocationGuard", localDecision.Message, "/api/device/status", 0); } catch { }
                    return;
                }
                // Revalidation-required licenses lock and push checks; expired ones lock on the
                // deadline; anything else clears the soft lock and reports an error without
                // locking.
                if (TryAllowOfflineRevalidationWindow(localDecision)) return;
                if (IsOfflineDeadlineHardBlock(localDecision))
                {
                    MarkOfflineDeadlineLocked(localDecision, "离线校验期限已到，正在等待联网自动重新校验。");
                    return;
                }
                ClearOfflineSoftLock();
                try { SaClientIssueReporter.ReportAuthIssue("error", "AUTH_SERVER_UNREACHABLE_OFFLINE_PROBLEM", "auth.offline", "QuantumRevocationGuard", localDecision == null ? "服务器不可达且本地离线授权不可用。" : localDecision.Message, "/api/device/status", 0); } catch { }
                return;
            }

            // Stamped only for real server answers, never for the unreachable case above.
            Interlocked.Exchange(ref _lastLiveCheckUtcTicks, DateTime.UtcNow.Ticks);

            // IsServerAllowed also accepts null and status 0, but both already returned above, so
            // here only status.Allowed decides.
            if (IsServerAllowed(status))
            {
                // 服务端明确放行，立即清除整个退避链。
                ClearStatusCheckBackoff();

                // 记录服务器在线证明并恢复运行态。
                DateTime nowUtc = DateTime.UtcNow;
                // The proof time is recorded before restoring the runtime, so the 25-second and
                // 75-second windows start now.
                Interlocked.Exchange(ref _lastServerAllowedUtcTicks, nowUtc.Ticks);
                try { SaAuthorizationIntegrityGuard.RecordServerAllowedProofForRuntime(nowUtc); } catch { }
                Interlocked.Exchange(ref _offlineRuntimeNoticeShown, 0);
                // Clears both lock flags, unless the integrity guard still rejects the
                // authorization.
                RestoreRuntimeFromLiveServerProof();
                try { SaClientIssueReporter.KickUploadIfNeeded(); } catch { }

                // A durable lease refresh is needed when the plugin was offline-locked, an online
                // probe window was open, or the local license is missing, invalid, expired or out
                // of offline budget.
                SaLicenseClient.OfflineLicenseDecision localLease = null;
                try { localLease = SaLicenseClient.EvaluateLocalOfflineLicense(); } catch { }
                bool recoveryRequired = Volatile.Read(ref _offlineLocked) == 1 ||
                                        Interlocked.Read(ref _offlineRevalidationStartedUtcTicks) > 0 ||
                                        IsFormalSignedLeaseRecoveryRequired(localLease);
                SaAuthorizationIntegrityGuard.DurableAuthorizationContractSnapshot durableSnapshot;
                // The durable snapshot is optional; without one, the refresh planner gets null.
                bool hasDurableSnapshot = SaAuthorizationIntegrityGuard.TryGetDurableAuthorizationContractSnapshot(out durableSnapshot);
                SaAuthorizationRefreshArchitecture.RefreshDecision plan =
                    SaAuthorizationRefreshArchitecture.Evaluate(
                        status,
                        hasDurableSnapshot ? durableSnapshot : null,
                        recoveryRequired,
                        DateTime.UtcNow);
                // The plan's decision is further limited to one signed-lease refresh attempt per
                // 60 seconds.
                if (plan != null && plan.ShouldRefresh && TryMarkSignedLeaseRefreshAttempt())
                {
                    try
                    { SaBinaryBlackBoxLog.Record("Auth", "DurableLicenseRefresh.Planned", SaBinaryBlackBoxLog.Level.Info, "reason", plan.Reason ?? string.Empty, "recovery", plan.Recovery); }
                    catch { }
                    // This refresh variant marks revocation itself when the server answers with a
                    // hard revocation.
                    AuthorizationRefreshProbeResult refreshProbe = await TryRefreshLicenseWithCurrentSessionAsync().ConfigureAwait(false);
                    // The same staleness test as after the status request, since the refresh also
                    // awaited the network.
                    if (IsSuspended() ||
                        requestAuthorizationEpoch != Interlocked.Read(ref _authorizationFlowEpoch) ||
                        !string.Equals(token, QuantumAuthState.Token, StringComparison.Ordinal))
                        return;
                    // A successful refresh finishes the recovery and skips the deadline
                    // rescheduling below, which CompleteBackgroundAuthorizationRefresh does
                    // itself.
                    if (refreshProbe != null && refreshProbe.Success)
                    {
                        CompleteBackgroundAuthorizationRefresh(refreshProbe.DurableContractUpdated);
                        return;
                    }
                    // The refresh revoked the device, and MarkRevoked has already stopped the
                    // deadline timer.
                    if (IsRevoked)
                        return;
                }

                // An allowed lease schedules the next real cutoff; otherwise a fixed 15-second
                // retry re-evaluates the license later.
                if (localLease != null && localLease.Allowed)
                    ScheduleOfflineDeadlineTimer(localLease);
                else
                    ScheduleDeadlineRecoveryRetry();
                return;
            }

            // The hard-revocation test is delegated to the license client's status classifier.
            if (IsHardServerRevocation(status))
            {
                try { SaClientIssueReporter.ReportAuthIssue("error", "AUTH_HARD_REVOKED", "auth.revocation", "QuantumRevocationGuard", BuildServerBlockMessage(status), "/api/device/status", status.StatusCode); } catch { }
                // The reported and applied messages are built the same way: server message, then
                // reason, then device or license status.
                MarkRevoked(BuildServerBlockMessage(status));
                return;
            }

            // 登录态失效时先尝试刷新授权，失败再回落到本地离线票据。
            if (IsLoginRequiredStatus(status))
            {
                // A 15-second backoff keeps the heartbeat from repeating this path while the
                // refresh below runs.
                SetStatusCheckBackoff(StatusCheckLoginRequiredBackoffSeconds);
                // The plain probe is used, so a hard revocation is handled explicitly below.
                AuthorizationRefreshProbeResult refreshProbe = await ProbeRefreshLicenseWithCurrentSessionAsync().ConfigureAwait(false);
                if (IsSuspended() ||
                    requestAuthorizationEpoch != Interlocked.Read(ref _authorizationFlowEpoch) ||
                    !string.Equals(token, QuantumAuthState.Token, StringComparison.Ordinal))
                    return;
                if (refreshProbe.Success)
                {
                    CompleteBackgroundAuthorizationRefresh(refreshProbe.DurableContractUpdated);
                    return;
                }

                if (refreshProbe.HardRevoked)
                {
                    MarkRevoked(refreshProbe.Message);
                    return;
                }

                SaLicenseClient.OfflineLicenseDecision localDecision = SaLicenseClient.EvaluateLocalOfflineLicense();
                // With no refresh, an allowed local license keeps work running.
                if (RestoreOfflineGraceIfStillAllowed(localDecision, false))
                {
                    try { SaClientIssueReporter.ReportAuthIssue("warn", "JWT_EXPIRED_OFFLINE_ALLOWED", "auth.offline", "QuantumRevocationGuard", localDecision == null ? "登录态过期但离线票据放行。" : localDecision.Message, "/api/device/status", status.StatusCode); } catch { }
                    return;
                }

                // A null local decision ends here with no lock and no notice.
                if (localDecision != null && !localDecision.Allowed)
                {
                    if (TryAllowOfflineRevalidationWindow(localDecision)) return;

                    // Only an expired authorization locks. Other refusals clear the soft lock and
                    // show the once-per-12-hours problem notice.
                    if (IsOfflineDeadlineHardBlock(localDecision))
                        MarkOfflineDeadlineLocked(localDecision, "离线校验期限已到，正在等待联网自动重新校验。");
                    else
                    {
                        ClearOfflineSoftLock();
                        NotifyOfflineRuntimeProblemOnce(localDecision);
                    }

                    // Usually held back by the login-required backoff set above until it expires.
                    RequestBackgroundCheckIfNeeded(true);
                }
                return;
            }

            // 普通服务端拒绝都是软阻断：不能把本地离线票据清掉。
            SetStatusCheckBackoff(Volatile.Read(ref _offlineLocked) == 1 ? OfflineLockedRecoveryBackoffSeconds : StatusCheckSoftBlockBackoffSeconds);
            // Every remaining answer is a soft server block: it is reported but never clears the
            // local license.
            try { SaClientIssueReporter.ReportAuthIssue("warn", "AUTH_SOFT_BLOCK", "auth.soft_block", "QuantumRevocationGuard", BuildSoftServerBlockMessage(status), "/api/device/status", status.StatusCode); } catch { }
            // Null makes the restore helper evaluate the local license itself.
            if (RestoreOfflineGraceIfStillAllowed(null, false))
                return;

            SaLicenseClient.OfflineLicenseDecision decision = SaLicenseClient.EvaluateLocalOfflineLicense();
            // A revalidation-required license locks and pushes an online recheck.
            if (TryAllowOfflineRevalidationWindow(decision)) return;

            if (IsOfflineDeadlineHardBlock(decision))
            {
                MarkOfflineDeadlineLocked(decision, "离线校验期限已到，正在等待联网自动重新校验。");
                return;
            }

            // Neither allowed nor deadline-bound: the soft lock is cleared and the problem notice
            // may appear.
            ClearOfflineSoftLock();
            // BuildOfflineProblemDecision changes the passed decision in place and fills its
            // message with the server block text when it has none.
            NotifyOfflineRuntimeProblemOnce(BuildOfflineProblemDecision(decision, BuildSoftServerBlockMessage(status)));
        }

        /// <summary>
        /// Refresh path for a machine with no session token. It needs the local license file and
        /// passes the offline-proof throttle, then applies a success, hard revocation or local
        /// fallback.
        /// </summary>
        private static async Task CheckOfflineProofRevocationAsync(bool force)
        {
            // Captured before the await; this path has no token to compare, so only the epoch and
            // suspension are checked afterwards.
            long requestAuthorizationEpoch = Interlocked.Read(ref _authorizationFlowEpoch);
            if (SaAuthorizationIntegrityGuard.IsPermanentlyLocked) return;
            // Marking the attempt here starts the 5-second or 60-second throttle even when the
            // request below fails.
            if (!HasLocalLicenseProof() || !TryMarkOfflineProofProbeAttempt(force)) return;

            string email = "";
            try { email = QuantumAuthState.Email ?? ""; } catch { }

            int preferredOfflineGraceDays = SaLicenseClient.GetPreferredOfflineGraceDays();
            // The email may be empty when no session was ever stored.
            SaLicenseFetchResult result = await SaLicenseClient.RefreshLicenseWithOfflineProofAsync(email, new string[0], null, preferredOfflineGraceDays).ConfigureAwait(false);
            if (IsSuspended() || requestAuthorizationEpoch != Interlocked.Read(ref _authorizationFlowEpoch)) return;

            // A success clears backoff, but the runtime is restored only when the local license is
            // now allowed; otherwise only the binding client is told.
            if (result != null && result.Ok)
            {
                ClearStatusCheckBackoff();
                SaLicenseClient.OfflineLicenseDecision restored = SaLicenseClient.EvaluateLocalOfflineLicense();
                if (restored != null && restored.Allowed)
                {
                    CompleteBackgroundAuthorizationRefresh(result.LicenseWritten);
                    return;
                }
                try { SaCommercialBindingClient.NotifyAuthorizationRestored(); } catch { }
                return;
            }

            // Server hard revocation through the offline-proof channel locks the plugin with the
            // best available message.
            if (result != null && SaLicenseClient.IsHardRevocationResponse(result.StatusCode, result.ResponseBody, result.Error))
            {
                MarkRevoked(FirstNonEmpty(
                    result.Error,
                    ExtractServerMessage(result.ResponseBody),
                    "当前账号或设备授权已被后台回收。"));
                return;
            }

            // Soft failure: allowed offline grace clears the lock, and expired or revalidation
            // states lock. Any other state leaves the flags unchanged.
            SaLicenseClient.OfflineLicenseDecision localDecision = SaLicenseClient.EvaluateLocalOfflineLicense();
            if (localDecision != null && localDecision.Allowed)
            {
                ClearOfflineSoftLock();
                return;
            }
            if (TryAllowOfflineRevalidationWindow(localDecision)) return;
            if (IsOfflineDeadlineHardBlock(localDecision))
                MarkOfflineDeadlineLocked(localDecision, "离线校验期限已到，正在等待联网自动重新校验。");
        }

        /// <summary>
        /// 已认证接口的拒绝响应：明确回收时直接锁定，401/403 时触发一次后台检查。
        /// </summary>
        internal static void ObserveAuthorizedEndpointRejection(int statusCode, string responseBody, string source)
        {
            // Hook for other authorized endpoints: a hard revocation marks the plugin revoked, and
            // 401 or 403 only forces a throttled background check.
            try
            {
                // No error text is passed, so the classification rests on the status code and body
                // alone.
                if (SaLicenseClient.IsHardRevocationResponse(statusCode, responseBody, null))
                {
                    MarkRevoked(FirstNonEmpty(
                        ExtractServerMessage(responseBody),
                        "当前账号或设备授权已被后台回收。"));
                    return;
                }
                if (statusCode == 401 || statusCode == 403)
                    RequestBackgroundCheckIfNeeded(true);
            }
            catch { }
        }

        /// <summary>
        /// Extracts the first "message" string value from a JSON text by scanning characters,
        /// without a JSON parser. Example: {"message" : "a\"b"} yields a"b.
        /// </summary>
        private static string ExtractServerMessage(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json)) return "";
                string key = "\"message\"";
                // The key is matched case-insensitively anywhere in the text, including nested
                // objects and string contents.
                int idx = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return "";
                idx = json.IndexOf(':', idx + key.Length);
                if (idx < 0) return "";
                idx++;
                while (idx < json.Length && char.IsWhiteSpace(json[idx])) idx++;
                // A non-string value, such as a number or null, yields an empty string.
                if (idx >= json.Length || json[idx] != '"') return "";
                idx++;

                StringBuilder sb = new StringBuilder();
                bool escape = false;
                for (; idx < json.Length; idx++)
                {
                    char ch = json[idx];
                    // An escaped character is kept as the literal character after the backslash,
                    // so \" becomes " and \n becomes the letter n.
                    if (escape)
                    {
                        sb.Append(ch);
                        escape = false;
                        continue;
                    }
                    if (ch == '\\')
                    {
                        escape = true;
                        continue;
                    }
                    // The first unescaped quote ends the value; a value with no closing quote runs
                    // to the end of the text.
                    if (ch == '"') break;
                    sb.Append(ch);
                }

                return sb.ToString().Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// True when the local license is missing, flagged as expired or needing revalidation, or
        /// carries one of the listed reason codes. A null decision or an exception also counts as
        /// requiring recovery.
        /// </summary>
        private static bool IsFormalSignedLeaseRecoveryRequired(SaLicenseClient.OfflineLicenseDecision decision)
        {
            try
            {
                if (decision == null) return true;
                if (!decision.HasLocalLicense) return true;
                if (decision.AuthorizationExpired || decision.OfflineRevalidationRequired) return true;
                string reason = (decision.Reason ?? string.Empty).Trim();
                return string.Equals(reason, "LOCAL_LICENSE_INVALID", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(reason, "OFFLINE_LEASE_MISSING", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(reason, "OFFLINE_REVALIDATION_REQUIRED", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(reason, "OFFLINE_BUDGET_EXHAUSTED", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(reason, "OFFLINE_GRACE_EXPIRED", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>
        /// Allows one signed-lease refresh per 60 seconds and stamps the attempt when allowed. A
        /// stamp in the future, after a clock change, lets the attempt through.
        /// </summary>
        private static bool TryMarkSignedLeaseRefreshAttempt()
        {
            try
            {
                long now = DateTime.UtcNow.Ticks;
                long last = Interlocked.Read(ref _lastSignedLeaseRefreshAttemptUtcTicks);
                // Example: last attempt 20 seconds ago gives 20 < 60, so the attempt is refused
                // and the stamp stays.
                if (last > 0 && now >= last && new TimeSpan(now - last).TotalSeconds < SignedLeaseRefreshRetryMinSeconds)
                    return false;
                Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, now);
                return true;
            }
            catch { return true; }
        }


        /// <summary>
        /// Null and status 0 count as allowed here, so only an explicit Allowed=false answer from a
        /// reachable server reaches the revocation and block branches.
        /// </summary>
        private static bool IsServerAllowed(SaLicenseClient.DeviceStatusResult status)
        {
            if (status == null) return true;

            if (status.StatusCode == 0) return true;

            if (status.Allowed) return true;

            return false;
        }

        private static bool IsHardServerRevocation(SaLicenseClient.DeviceStatusResult status)
        {
            return SaLicenseClient.IsHardRevocationStatus(status);
        }

        /// <summary>
        /// Builds the soft-block text. The server message wins; then known reason codes; then any
        /// 5xx status; then the raw reason; then a fixed text.
        /// </summary>
        private static string BuildSoftServerBlockMessage(SaLicenseClient.DeviceStatusResult status)
        {
            if (status == null)
                return "服务器暂时无法确认授权状态；如果本机离线授权未到期，插件会继续允许离线运行。";

            string serverMessage = (status.Message ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(serverMessage))
                return serverMessage;

            string reason = (status.Reason ?? "").Trim();
            if (string.Equals(reason, "DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase))
                return "当前账号授权设备数已达上限。该状态不会清理本地离线授权；如需在本设备使用，请增加授权设备或联系管理员。";
            if (string.Equals(reason, "DEVICE_NOT_ACTIVE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(reason, "NEED_ACTIVATE_CURRENT_DEVICE", StringComparison.OrdinalIgnoreCase))
                return "当前设备尚未激活。该状态不会清理本地离线授权；请联网后完成本设备激活。";
            if (string.Equals(reason, "DEVICE_HASH_REQUIRED", StringComparison.OrdinalIgnoreCase))
                return "无法识别当前设备码。该状态不会清理本地离线授权；请重启 Mission Planner 或联网校验。";

            // Checked after the reason codes, so a 5xx reply with DEVICE_LIMIT_REACHED still gets
            // the device-limit text.
            if (status.StatusCode >= 500)
                return "服务器暂时无法确认授权状态。系统会继续后台重试，不会因为本次服务器异常自锁。";

            if (!string.IsNullOrWhiteSpace(reason))
                return "授权状态暂时无法确认：" + reason;

            return "授权状态暂时无法确认。系统不会因为该软阻断清理本地离线授权。";
        }

        /// <summary>
        /// The server message wins, then any reason; the device and license status texts are used
        /// only when both are blank.
        /// </summary>
        private static string BuildServerBlockMessage(SaLicenseClient.DeviceStatusResult status)
        {
            if (status == null) return "后台已回收该账号或当前设备授权。";

            string reason = (status.Reason ?? "").Trim();
            string serverMessage = (status.Message ?? "").Trim();

            if (!string.IsNullOrWhiteSpace(serverMessage)) return serverMessage;
            if (!string.IsNullOrWhiteSpace(reason))
                return "服务器拒绝当前设备授权：" + reason;
            if (string.Equals(status.DeviceStatus, "revoked", StringComparison.OrdinalIgnoreCase)) return "当前设备授权已被后台回收。";
            if (string.Equals(status.LicenseStatus, "none", StringComparison.OrdinalIgnoreCase)) return "当前账号授权已被后台回收。";
            return "后台已回收该账号或当前设备授权。";
        }

        /// <summary>
        /// Arms the one-shot deadline timer. No local license disables it, a blocked license fires
        /// it in 1 ms when blocked by revalidation or expiry, and an allowed license waits for its
        /// next cutoff.
        /// </summary>
        private static void ScheduleOfflineDeadlineTimer(SaLicenseClient.OfflineLicenseDecision decision)
        {
            try
            {
                Timer timer = _offlineDeadlineTimer;
                // Before Start creates the timer there is nothing to schedule.
                if (timer == null) return;

                if (decision == null)
                {
                    try { decision = SaLicenseClient.EvaluateLocalOfflineLicense(); }
                    catch { }
                }

                if (decision == null || !decision.HasLocalLicense)
                {
                    timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    return;
                }

                if (!decision.Allowed)
                {
                    // A 1 ms delay makes the tick run almost at once, so the lock or online probe
                    // is applied without waiting.
                    if (IsOfflineRevalidationRequired(decision) || IsOfflineDeadlineHardBlock(decision))
                        timer.Change(TimeSpan.FromMilliseconds(1), Timeout.InfiniteTimeSpan);
                    else
                        timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    return;
                }

                // The network state chooses which cutoff counts: the offline budget only matters
                // while disconnected.
                DateTime nowUtc = DateTime.UtcNow;
                bool networkAvailable = IsComputerNetworkAvailableForRuntime();
                // 网络断开时按离线剩余额度调度；联网时只按账号授权到期点调度。
                TimeSpan wait = networkAvailable ? Timeout.InfiniteTimeSpan : decision.Remaining;
                // Example: online with the authorization expiring in 2 hours gives a wait of 2
                // hours. Online with no expiry (MinValue) keeps the wait infinite, so the timer is
                // disabled. Offline with 3 hours of budget left gives 3 hours, whatever the
                // expiry.
                if (networkAvailable && decision.AuthorizationExpiresAtUtc != DateTime.MinValue)
                {
                    TimeSpan untilAuthorizationExpiry = decision.AuthorizationExpiresAtUtc.ToUniversalTime() - nowUtc;
                    if (wait == Timeout.InfiniteTimeSpan || wait <= TimeSpan.Zero || untilAuthorizationExpiry < wait)
                        wait = untilAuthorizationExpiry;
                }

                if (wait == Timeout.InfiniteTimeSpan)
                {
                    timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    return;
                }

                // A cutoff already in the past becomes a 1 ms wait, so the tick enforces it right
                // away.
                if (wait <= TimeSpan.Zero) wait = TimeSpan.FromMilliseconds(1);
                timer.Change(wait, Timeout.InfiniteTimeSpan);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Timer callback. While a login is in progress it only re-arms itself for 2 seconds later;
        /// otherwise it runs the deadline enforcement, with exceptions swallowed.
        /// </summary>
        private static async void OfflineDeadlineTimerTick()
        {
            try
            {
                if (IsSuspended())
                {
                    Timer timer = _offlineDeadlineTimer;
                    if (timer != null) timer.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
                    return;
                }

                await EnforceOfflineDeadlineIfExpiredAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 最近一次服务器放行证明是否仍在安全接口允许的短窗口内。
        /// </summary>
        internal static bool HasRecentServerAllowedProofForSecurity()
        {
            // True only when an allowed answer was recorded within the last 75 seconds; a future
            // stamp after a clock change gives a negative age and counts as no proof.
            try
            {
                long last = Interlocked.Read(ref _lastServerAllowedUtcTicks);
                if (last <= 0) return false;
                double age = new TimeSpan(DateTime.UtcNow.Ticks - last).TotalSeconds;
                return age >= 0.0 && age <= SecurityOnlineProofContinuitySeconds;
            }
            catch { return false; }
        }

        internal static DateTime GetLastServerAllowedProofUtcForSecurity()
        {
            try
            {
                long ticks = Interlocked.Read(ref _lastServerAllowedUtcTicks);
                // 0 and out-of-range values map to MinValue, meaning no proof.
                return ticks <= DateTime.MinValue.Ticks || ticks >= DateTime.MaxValue.Ticks
                    ? DateTime.MinValue
                    : new DateTime(ticks, DateTimeKind.Utc);
            }
            catch { return DateTime.MinValue; }
        }

        internal static DateTime GetServerAllowedProofValidUntilUtcForSecurity()
        {
            // The result is the proof time plus 75 seconds, or MinValue when there is no proof.
            DateTime proof = GetLastServerAllowedProofUtcForSecurity();
            if (proof == DateTime.MinValue) return DateTime.MinValue;
            // Adding to a value near MaxValue throws; the catch then returns MaxValue as UTC.
            try { return proof.AddSeconds(SecurityOnlineProofContinuitySeconds); }
            catch { return DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc); }
        }

        internal static double GetSecurityOnlineProofContinuitySeconds()
        {
            return SecurityOnlineProofContinuitySeconds;
        }

        /// <summary>
        /// Called when the authorization snapshot changes. It restores the UI session when the fast
        /// offline decision allows, and always re-arms the deadline timer from the new local
        /// license.
        /// </summary>
        internal static void OnAuthorizationSnapshotUpdated()
        {
            try
            {
                SaAuthorizationIntegrityGuard.FastOfflineDecision fast;
                if (SaAuthorizationIntegrityGuard.TryGetFastOfflineDecision(out fast) && fast != null && fast.Initialized && fast.Allowed)
                    RestoreUiSessionMirrorFromVerifiedCachedSession();
            }
            catch { }
            try { ScheduleOfflineDeadlineTimer(SaLicenseClient.EvaluateLocalOfflineLicense()); }
            catch { }
        }

        private static bool HasRecentServerAllowedProof()
        {
            try
            {
                // Same as the security check, with the shorter 25-second window, so a burst of
                // checks right after a server allow is avoided.
                long last = Interlocked.Read(ref _lastServerAllowedUtcTicks);
                if (last <= 0) return false;
                double age = new TimeSpan(DateTime.UtcNow.Ticks - last).TotalSeconds;
                return age >= 0 && age <= RecentServerAuthorizationContinuitySeconds;
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts or continues asking the server before a blocked license locks. A
        /// revalidation-required license locks right away and forces a check; an expired one gets
        /// up to 15 seconds of probing. Returns false when offline or once the window has passed.
        /// </summary>
        private static bool TryBeginOnlineDeadlineProbe(SaLicenseClient.OfflineLicenseDecision decision)
        {
            if (IsOfflineRevalidationRequired(decision))
            {
                try
                {
                    // Offline returns false, so the caller falls through to its own window or lock
                    // handling.
                    if (!IsComputerNetworkAvailableForRuntime()) return false;
                    MarkOfflineLocked(decision.Message);
                    ClearStatusCheckBackoff();
                    // Zeroing the attempt stamps lets the forced check pass every throttle.
                    Interlocked.Exchange(ref _lastStatusCheckAttemptUtcTicks, 0);
                    Interlocked.Exchange(ref _lastOfflineProofProbeUtcTicks, 0);
                    Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, 0);
                    RequestBackgroundCheckIfNeeded(true);
                    return true;
                }
                catch { return false; }
            }

            try
            {
                if (decision == null || decision.Allowed || !IsOfflineDeadlineHardBlock(decision)) return false;
                if (!IsComputerNetworkAvailableForRuntime()) return false;
                // A server allow within the last 25 seconds restores the runtime at once and
                // schedules a 15-second recheck instead of probing.
                if (HasRecentServerAllowedProof())
                {
                    // 服务器状态接口刚刚放行时，直接恢复运行态。
                    RestoreRuntimeFromLiveServerProof();
                    ScheduleDeadlineRecoveryRetry();
                    return true;
                }

                long now = DateTime.UtcNow.Ticks;
                long started = Interlocked.Read(ref _offlineRevalidationStartedUtcTicks);
                if (started <= 0)
                {
                    // CompareExchange lets concurrent callers agree on a single window start.
                    Interlocked.CompareExchange(ref _offlineRevalidationStartedUtcTicks, now, 0);
                    started = Interlocked.Read(ref _offlineRevalidationStartedUtcTicks);
                }
                double elapsedSeconds = new TimeSpan(now - started).TotalSeconds;
                // Example: window started 10 seconds ago gives elapsed 10, which is within 15, so
                // probing continues and the timer re-fires in max(1, 15 − 10) = 5 seconds. At 16
                // seconds this returns false and the caller locks.
                if (elapsedSeconds < 0 || elapsedSeconds > DeadlineOnlineProbeSeconds) return false;

                ClearStatusCheckBackoff();
                RequestBackgroundCheckIfNeeded(true);
                Timer timer = _offlineDeadlineTimer;
                if (timer != null)
                {
                    double nextSeconds = Math.Max(1.0, DeadlineOnlineProbeSeconds - elapsedSeconds);
                    timer.Change(TimeSpan.FromSeconds(nextSeconds), Timeout.InfiniteTimeSpan);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Handles a revalidation-required license: it marks the offline lock and, when online,
        /// clears every throttle and forces a check. True means the case was handled, not that work
        /// may go on.
        /// </summary>
        private static bool TryAllowOfflineRevalidationWindow(SaLicenseClient.OfflineLicenseDecision decision)
        {
            if (!IsOfflineRevalidationRequired(decision)) return false;

            // MarkOfflineLocked re-evaluates the license itself and may end up restoring grace
            // instead of locking.
            MarkOfflineLocked(decision == null ? null : decision.Message);
            try
            {
                if (IsComputerNetworkAvailableForRuntime())
                {
                    ClearStatusCheckBackoff();
                    Interlocked.Exchange(ref _lastStatusCheckAttemptUtcTicks, 0);
                    Interlocked.Exchange(ref _lastOfflineProofProbeUtcTicks, 0);
                    Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, 0);
                    RequestBackgroundCheckIfNeeded(true);
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Only a refused decision can need revalidation; the flag or either of two reason codes is
        /// enough.
        /// </summary>
        private static bool IsOfflineRevalidationRequired(SaLicenseClient.OfflineLicenseDecision decision)
        {
            if (decision == null || decision.Allowed) return false;
            return decision.OfflineRevalidationRequired ||
                string.Equals(decision.Reason, "OFFLINE_REVALIDATION_REQUIRED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(decision.Reason, "OFFLINE_GRACE_EXPIRED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only a refused decision can be a hard block, and only for an expired authorization.
        /// </summary>
        private static bool IsOfflineDeadlineHardBlock(SaLicenseClient.OfflineLicenseDecision decision)
        {
            if (decision == null || decision.Allowed) return false;
            return decision.AuthorizationExpired ||
                string.Equals(decision.Reason, "AUTHORIZATION_EXPIRED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deadline tick logic. An allowed license reschedules (and lifts a soft lock), a
        /// revalidation-required one locks and checks online right away, and an expired
        /// authorization locks and queues a directive.
        /// </summary>
        private static async Task EnforceOfflineDeadlineIfExpiredAsync()
        {
            if (IsSuspended()) return;

            try
            {
                SaLicenseClient.OfflineLicenseDecision decision = SaLicenseClient.EvaluateLocalOfflineLicense();
                // Without a decision the timer is not re-armed, so only later events will schedule
                // it again.
                if (decision == null) return;

                if (decision.Allowed)
                {
                    // An allowed license lifts an existing soft lock unless the integrity guard is
                    // permanently locked.
                    if (Volatile.Read(ref _offlineLocked) == 1 && !SaAuthorizationIntegrityGuard.IsPermanentlyLocked)
                        RestoreOfflineGraceIfStillAllowed(decision, false);
                    ScheduleOfflineDeadlineTimer(decision);
                    return;
                }

                if (IsOfflineRevalidationRequired(decision))
                {
                    MarkOfflineLocked(decision.Message);
                    bool canRequestOnline = false;
                    try { canRequestOnline = IsComputerNetworkAvailableForRuntime(); }
                    catch { }
                    if (canRequestOnline)
                    {
                        ClearStatusCheckBackoff();
                        Interlocked.Exchange(ref _lastStatusCheckAttemptUtcTicks, 0);
                        Interlocked.Exchange(ref _lastOfflineProofProbeUtcTicks, 0);
                        Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, 0);
                        // Runs the check inline instead of fire-and-forget, so this tick waits for
                        // it, while sharing the same single-flight latch.
                        if (Interlocked.CompareExchange(ref _checking, 1, 0) == 0)
                        {
                            try { await CheckNowAsync(true).ConfigureAwait(false); }
                            catch { }
                            finally { Interlocked.Exchange(ref _checking, 0); }
                        }
                    }
                    return;
                }

                // Any other refusal is left to the status checks; the timer is not re-armed here.
                if (!IsOfflineDeadlineHardBlock(decision)) return;

                if (decision.AuthorizationExpired ||
                    string.Equals(decision.Reason, "AUTHORIZATION_EXPIRED", StringComparison.OrdinalIgnoreCase))
                {
                    // The lock also tells the integrity guard that offline time has expired, since
                    // this decision is an authorization expiry.
                    MarkOfflineDeadlineLocked(decision, "服务器下发的账号授权已到期，必须由服务器重新下发有效授权。");
                    try { SaAuthorizationDirectiveCoordinator.QueueCurrentSignedLicenseDirective("authorization-expired"); }
                    catch { }
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exponential retry for a locked state, counted from 0 when resetAttempt is set. Example:
        /// successive attempts wait 15, 30, 60, 120, 240 and then 300 seconds (480 capped), and
        /// stay at 300.
        /// </summary>
        private static void ScheduleLockedRecoveryRetry(bool resetAttempt)
        {
            try
            {
                if (resetAttempt) Interlocked.Exchange(ref _offlineLockedRecoveryAttempt, 0);
                // Increment returns the new count, so subtracting 1 makes the first retry use
                // exponent 0.
                int attempt = Interlocked.Increment(ref _offlineLockedRecoveryAttempt) - 1;
                if (attempt < 0) attempt = 0;
                if (attempt > 5) attempt = 5;

                double seconds = OfflineLockedRecoveryBackoffSeconds * Math.Pow(2.0, attempt);
                if (seconds > OfflineLockedRecoveryMaxSeconds) seconds = OfflineLockedRecoveryMaxSeconds;

                Timer timer = _offlineDeadlineTimer;
                if (timer != null) timer.Change(TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fixed 15-second re-evaluation, independent of the exponential counter.
        /// </summary>
        private static void ScheduleDeadlineRecoveryRetry()
        {
            try
            {
                Timer timer = _offlineDeadlineTimer;
                if (timer != null) timer.Change(TimeSpan.FromSeconds(15), Timeout.InfiniteTimeSpan);
            }
            catch
            {
            }
        }

        private static void RestoreRuntimeFromLiveServerProof()
        {
            // Even a server allow is ignored when the integrity guard rejects local authorization;
            // only the reason is kept.
            if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false))
            {
                _lastMessage = SaAuthorizationIntegrityGuard.LastReason;
                try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", false); } catch { }
                return;
            }

            // 这里的“放行”仅表示本次调用拿到了服务器在线证明。
            Interlocked.Exchange(ref _offlineLocked, 0);
            Interlocked.Exchange(ref _revoked, 0);
            Interlocked.Exchange(ref _notified, 0);
            Interlocked.Exchange(ref _offlineRevalidationStartedUtcTicks, 0);
            Interlocked.Exchange(ref _offlineLockedRecoveryAttempt, 0);

            try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }
            try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
            try { SaCommercialBindingClient.NotifyAuthorizationRestored(); } catch { }
            RestoreUiSessionMirrorFromVerifiedCachedSession();
        }

        /// <summary>
        /// 缓存会话有效且内存中的登录用户缺失或不一致时，用缓存的邮箱补回授权用户，
        /// 避免界面显示未登录。本方法不会合成令牌。
        /// </summary>
        private static void RestoreUiSessionMirrorFromVerifiedCachedSession()
        {
            // Needs a cached session with both a token and an email; the token itself is never
            // copied into the session.
            try
            {
                string token;
                string email;
                if (!QuantumAuthState.TryGetCachedSession(out token, out email) ||
                    string.IsNullOrWhiteSpace(token) ||
                    string.IsNullOrWhiteSpace(email))
                    return;

                string normalized = email.Trim();
                QuantumUser current = null;
                try { current = QuantumSession.CurrentUser; }
                catch { }

                // A current user with the same trimmed email (case ignored) is left alone.
                if (current != null &&
                    string.Equals((current.Email ?? string.Empty).Trim(), normalized, StringComparison.OrdinalIgnoreCase))
                    return;

                // Installs an email-only user with a fixed display label when the session is empty
                // or shows another email.
                QuantumSession.SetEmailUser(normalized, "授权用户");
            }
            catch { }
        }


        /// <summary>
        /// The central grace test. Integrity must pass and the local license must be allowed; then
        /// the soft lock and probe window are cleared, the deadline timer re-armed, and, when
        /// notify is set, the offline notice may be shown.
        /// </summary>
        private static bool RestoreOfflineGraceIfStillAllowed(SaLicenseClient.OfflineLicenseDecision decision, bool notify)
        {
            try
            {
                // An allowed license does not help while the integrity guard rejects the
                // authorization.
                if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false))
                    return false;

                if (decision == null)
                {
                    // A null argument means the caller wants a fresh evaluation here.
                    try { decision = SaLicenseClient.EvaluateLocalOfflineLicense(); }
                    catch { }
                }

                if (decision == null || !decision.Allowed)
                    return false;

                // Clears only the offline lock and the revoked data flag; _revoked itself is left
                // as it is.
                ClearOfflineSoftLock();
                Interlocked.Exchange(ref _offlineRevalidationStartedUtcTicks, 0);
                Interlocked.Exchange(ref _notified, 0);
                _lastMessage = !string.IsNullOrWhiteSpace(decision.Message) ? decision.Message : "离线授权仍有效。";

                try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
                try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }

                // 按本地离线票据的截止点重新安排计时器。
                ScheduleOfflineDeadlineTimer(decision);

                // The notice appears only on notify paths and still obeys the 12-hour gap and the
                // daily suppressor.
                if (notify) NotifyOfflineRuntimeOnce(decision);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Changes the given decision in place, forcing Allowed false and RequiresOnline true. With
        /// no source it builds a network-unavailable decision with no local license.
        /// </summary>
        private static SaLicenseClient.OfflineLicenseDecision BuildOfflineProblemDecision(SaLicenseClient.OfflineLicenseDecision source, string message)
        {
            if (source != null)
            {
                if (string.IsNullOrWhiteSpace(source.Message)) source.Message = message;
                source.Allowed = false;
                source.RequiresOnline = true;
                return source;
            }

            return new SaLicenseClient.OfflineLicenseDecision
            {
                Allowed = false,
                HasLocalLicense = false,
                RequiresOnline = true,
                Reason = "NETWORK_UNAVAILABLE",
                Message = string.IsNullOrWhiteSpace(message) ? "当前无法连接服务器，请联网后系统会继续自动校验授权。" : message
            };
        }

        /// <summary>
        /// Lifts only the offline soft lock; a revocation in _revoked is unaffected.
        /// </summary>
        private static void ClearOfflineSoftLock()
        {
            try { Interlocked.Exchange(ref _offlineLocked, 0); }
            catch { }
            try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); }
            catch { }
        }

        /// <summary>
        /// Shows the offline runtime notice at most once per latch cycle and no more than every 12
        /// hours, and only for allowed decisions.
        /// </summary>
        private static void NotifyOfflineRuntimeOnce(SaLicenseClient.OfflineLicenseDecision decision)
        {
            if (decision == null || !decision.Allowed) return;

            // The suppressor is checked before the latch, so a suppressed notice does not use up
            // the one-shot latch.
            if (QuantumPopupSuppressor.ShouldSuppress("OFFLINE_AUTH_NOTICE")) return;

            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastOfflineRuntimeNoticeUtcTicks);
            if (last > 0)
            {
                try
                {
                    // Example: last notice 5 hours ago gives 5 < 12, so nothing is shown. A clock
                    // error during the check also suppresses it.
                    if (new TimeSpan(now - last).TotalHours < OfflineRuntimeNoticeMinHours) return;
                }
                catch { return; }
            }

            // Only the caller that flips the latch from 0 to 1 shows the notice.
            if (Interlocked.CompareExchange(ref _offlineRuntimeNoticeShown, 1, 0) != 0) return;
            Interlocked.Exchange(ref _lastOfflineRuntimeNoticeUtcTicks, now);

            // 这个提示只是“联网失败，当前本机仍在离线额度内”的补充说明。
            try { SaClientIssueReporter.ReportAuthIssue("warn", "OFFLINE_NOTICE_SHOWN", "auth.offline", "QuantumRevocationGuard", decision.Message, null, null); } catch { }

            try
            {
                QuantumPopupSuppressor.ShowWarningWithDailySuppress(
                    null,
                    decision.Message,
                    "当前为离线运行",
                    "OFFLINE_AUTH_NOTICE",
                    MessageBoxIcon.Information);
            }
            catch { }
        }

        /// <summary>
        /// Same gating as NotifyOfflineRuntimeOnce but for problem decisions, which need not be
        /// allowed; the two share one latch and timestamp.
        /// </summary>
        private static void NotifyOfflineRuntimeProblemOnce(SaLicenseClient.OfflineLicenseDecision decision)
        {
            // Any non-null decision may be shown; a blank message falls back to a fixed text.
            if (decision == null) return;

            if (QuantumPopupSuppressor.ShouldSuppress("OFFLINE_AUTH_NOTICE")) return;

            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastOfflineRuntimeNoticeUtcTicks);
            if (last > 0)
            {
                try
                {
                    if (new TimeSpan(now - last).TotalHours < OfflineRuntimeNoticeMinHours) return;
                }
                catch { return; }
            }

            if (Interlocked.CompareExchange(ref _offlineRuntimeNoticeShown, 1, 0) != 0) return;
            Interlocked.Exchange(ref _lastOfflineRuntimeNoticeUtcTicks, now);

            try { SaClientIssueReporter.ReportAuthIssue("error", "OFFLINE_RUNTIME_PROBLEM", "auth.offline", "QuantumRevocationGuard", decision.Message, null, null); } catch { }

            try
            {
                QuantumPopupSuppressor.ShowWarningWithDailySuppress(
                    null,
                    string.IsNullOrWhiteSpace(decision.Message) ? "当前无法连接服务器，请联网后重新校验授权。" : decision.Message,
                    "离线授权提示",
                    "OFFLINE_AUTH_NOTICE",
                    MessageBoxIcon.Information);
            }
            catch { }
        }

        /// <summary>
        /// Uses the decision's message when present. An expired authorization is also reported to
        /// the integrity guard before the soft lock is applied.
        /// </summary>
        private static void MarkOfflineDeadlineLocked(SaLicenseClient.OfflineLicenseDecision decision, string fallbackMessage)
        {
            string message = decision == null || string.IsNullOrWhiteSpace(decision.Message) ? fallbackMessage : decision.Message;
            if (decision != null && (decision.AuthorizationExpired || string.Equals(decision.Reason, "AUTHORIZATION_EXPIRED", StringComparison.OrdinalIgnoreCase)))
            {
                try { SaAuthorizationIntegrityGuard.MarkOfflineExpired(message); }
                catch { }
            }
            MarkOfflineLocked(message);
        }

        // 只有本地离线票据确实到了硬截止点时才进入离线锁定。
        private static void MarkOfflineLocked(string message)
        {
            // Never locks while a login is in progress, and never while the local license still
            // allows running.
            if (IsSuspended()) return;
            // notify=true, so a lock call that finds the license allowed again may show the
            // offline notice instead.
            if (RestoreOfflineGraceIfStillAllowed(null, true)) return;

            SaLicenseClient.OfflineLicenseDecision currentDecision = null;
            try { currentDecision = SaLicenseClient.EvaluateLocalOfflineLicense(); }
            catch { }
            // An unreadable or allowed current license ends the call without locking.
            if (currentDecision == null || currentDecision.Allowed) return;

            // Only these deadline states may lock; any other refusal is reported as a suppressed
            // lock and leaves the state unchanged.
            bool existingHardDeadline = currentDecision.AuthorizationExpired ||
                currentDecision.OfflineRevalidationRequired ||
                string.Equals(currentDecision.Reason, "AUTHORIZATION_EXPIRED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(currentDecision.Reason, "OFFLINE_REVALIDATION_REQUIRED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(currentDecision.Reason, "OFFLINE_BUDGET_EXHAUSTED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(currentDecision.Reason, "OFFLINE_GRACE_EXPIRED", StringComparison.OrdinalIgnoreCase);
            if (!existingHardDeadline)
            {
                try { SaClientIssueReporter.ReportAuthIssue("warn", "OFFLINE_LOCK_SUPPRESSED", "auth.offline", "QuantumRevocationGuard", currentDecision.Message ?? currentDecision.Reason, null, null); } catch { }
                return;
            }


            // The fresh decision's message replaces the caller's message when it has one.
            message = string.IsNullOrWhiteSpace(currentDecision.Message) ? message : currentDecision.Message;

            // Exchange returns the old value, which tells a first lock (0) from a repeat (1).
            int oldValue = Interlocked.Exchange(ref _offlineLocked, 1);
            Interlocked.Exchange(ref _revoked, 0);
            // A first lock restarts the backoff at 15 seconds, while repeats keep doubling. Under
            // a permanent integrity lock the deadline timer is stopped instead.
            if (!SaAuthorizationIntegrityGuard.IsPermanentlyLocked)
                ScheduleLockedRecoveryRetry(oldValue == 0);
            else
            {
                try
                {
                    Timer timer = _offlineDeadlineTimer;
                    if (timer != null) timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                }
                catch { }
            }

            // Repeat locks only refresh the retry schedule; the message, flags, window closing and
            // popup run on the first lock only.
            if (oldValue == 1) return;

            // 进入离线自锁瞬间必须让下一次网络恢复立即进行服务器见证。
            // 使用 0 作为 lastAttempt 可绕过锁定态节流。
            ClearStatusCheckBackoff();
            // Zeroing the stamps lets the next status check or probe run as soon as it is
            // requested.
            Interlocked.Exchange(ref _lastStatusCheckAttemptUtcTicks, 0);
            Interlocked.Exchange(ref _lastOfflineProofProbeUtcTicks, 0);

            // The full lock message wraps the decision text with fixed lines about automatic
            // recovery.
            _lastMessage = "离线授权需要联网校验：\r\n\r\n" +
                (string.IsNullOrWhiteSpace(message) ? "离线额度需要联网重新校验，请联网后打开相关功能重新校验。" : message) +
                "\r\n\r\n如果账号正式授权仍有效，恢复网络后插件会自动重新校验并解锁；正式授权到期或被回收时仍需服务器重新下发。";

            try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", false); } catch { }
            try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }
            // Clears the unlock flags first and then closes the business windows, so reopened
            // windows start locked.
            try { ResetCachedUnlockFlagsFast(); } catch { }
            try { CloseBusinessWindows(); } catch { }
            try { SaClientIssueReporter.ReportAuthIssue("error", "OFFLINE_SELF_LOCK", "auth.offline", "QuantumRevocationGuard", _lastMessage, null, null); } catch { }
            NotifyOfflineLockedOnce();
        }

        /// <summary>
        /// True on an STA thread that runs a WinForms message loop; other threads and exceptions
        /// give false.
        /// </summary>
        private static bool IsLikelyWinFormsUiThread()
        {
            try { return System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA && Application.MessageLoop; }
            catch { return false; }
        }

        /// <summary>
        /// Ends the session on server request. While offline with allowed grace it only defers;
        /// otherwise it clears flags, timers, authorization artifacts and session, closes windows,
        /// and shows a box through the main window.
        /// </summary>
        internal static void ForceLogoutFromServer(string message)
        {
            // On the UI thread the work is re-queued to the thread pool, so the file and window
            // cleanup does not run inside the UI message loop.
            if (IsLikelyWinFormsUiThread())
            {
                string queuedMessage = message;
                System.Threading.ThreadPool.QueueUserWorkItem(
                    delegate(object _) { try { ForceLogoutFromServer(queuedMessage); } catch { } });
                return;
            }

            // Ignored during a login, so a stale directive cannot log out a session being created.
            if (IsSuspended()) return;

            try
            {
                // Offline with a license still allowed: both flags are cleared, work stays
                // unlocked, and the directive waits for the network.
                if (!IsComputerNetworkAvailableForRuntime())
                {
                    SaLicenseClient.OfflineLicenseDecision decision = SaLicenseClient.EvaluateLocalOfflineLicense();
                    if (decision != null && decision.Allowed)
                    {
                        Interlocked.Exchange(ref _offlineLocked, 0);
                        Interlocked.Exchange(ref _revoked, 0);
                        _lastMessage = "离线授权仍在有效期内；服务器会话指令已延后到恢复联网后再处理。";
                        try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
                        return;
                    }
                }
            }
            catch { }

            // A logout clears both lock flags, the proof window, lease timing and retry counter,
            // and stops the deadline timer, leaving nothing to enforce until the next login.
            Interlocked.Exchange(ref _offlineLocked, 0);
            Interlocked.Exchange(ref _revoked, 0);
            Interlocked.Exchange(ref _notified, 0);
            Interlocked.Exchange(ref _offlineRevalidationStartedUtcTicks, 0);
            Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, 0);
            Interlocked.Exchange(ref _lastServerAllowedUtcTicks, 0);
            Interlocked.Exchange(ref _offlineLockedRecoveryAttempt, 0);
            try
            {
                Timer timer = _offlineDeadlineTimer;
                if (timer != null) timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
            catch { }

            // The message says the logout does not delete the account authorization.
            _lastMessage = "服务器已结束当前登录会话：\r\n\r\n" +
                (string.IsNullOrWhiteSpace(message) ? "请重新登录账号。" : message) +
                "\r\n\r\n账号授权本身未因此删除；重新登录后以服务器最新设备绑定和授权代际为准。";

            try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", false); } catch { }
            try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", false); } catch { }
            // Local authorization artifacts are cleared for logout, then the in-memory auth state
            // and the session.
            try { SaLicenseClient.ClearAllAuthorizationArtifactsForLogout(); } catch { }
            try { QuantumAuthState.ClearMemoryOnly(); } catch { }
            try { QuantumSession.Logout(); } catch { }
            try { ResetCachedUnlockFlagsFast(); } catch { }
            try { CloseBusinessWindows(); } catch { }
            try { SaClientIssueReporter.ReportAuthIssue("warn", "AUTH_FORCE_LOGOUT", "auth.session", "QuantumRevocationGuard", _lastMessage, null, null); } catch { }

            try
            {
                // The box is shown through BeginInvoke on the main window; without a created
                // handle no box appears, but the cleanup above has already run.
                Control ui = MissionPlanner.MainV2.instance;
                if (ui != null && ui.IsHandleCreated)
                {
                    ui.BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            MessageBox.Show(
                                MissionPlanner.MainV2.instance,
                                _lastMessage,
                                "账号已退出",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                        catch { }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies a hard server revocation. It is deferred while offline with an allowed license;
        /// otherwise it informs the integrity guard, stops offline timing, and on the first
        /// revocation clears the authorization cache and session, closes windows and notifies.
        /// </summary>
        private static void MarkRevoked(string message)
        {
            // Ignored during a login, so a revocation reply from before the login cannot undo it.
            if (IsSuspended()) return;

            // 本机没有网络且本地离线授权仍有效时，回收信号延后到恢复联网后再确认。
            try
            {
                // Offline with an allowed license means the revocation will be confirmed after the
                // network returns; the flags are cleared and work stays unlocked.
                if (!IsComputerNetworkAvailableForRuntime())
                {
                    SaLicenseClient.OfflineLicenseDecision localDecision = SaLicenseClient.EvaluateLocalOfflineLicense();
                    if (localDecision != null && localDecision.Allowed)
                    {
                        Interlocked.Exchange(ref _offlineLocked, 0);
                        Interlocked.Exchange(ref _revoked, 0);
                        _lastMessage = "离线授权仍在有效期内；服务器回收状态将在恢复联网后重新确认。";
                        try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
                        return;
                    }
                }
            }
            catch { }

            // The integrity guard is told on every call, including repeats that skip the cleanup
            // below.
            try { SaAuthorizationIntegrityGuard.MarkServerRevoked(message); }
            catch { }

            // 服务器明确回收以后不得走离线截止倒计时。
            Interlocked.Exchange(ref _offlineLocked, 0);
            // Proof and lease stamps are cleared, so the 25-second and 75-second windows report no
            // proof after a revocation.
            Interlocked.Exchange(ref _offlineRevalidationStartedUtcTicks, 0);
            Interlocked.Exchange(ref _lastSignedLeaseRefreshAttemptUtcTicks, 0);
            Interlocked.Exchange(ref _lastServerAllowedUtcTicks, 0);
            Interlocked.Exchange(ref _offlineLockedRecoveryAttempt, 0);
            // The deadline timer stops because a revoked state is not lifted by offline cutoffs.
            try
            {
                Timer timer = _offlineDeadlineTimer;
                if (timer != null) timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
            catch { }

            // 防重入：回收后的清理与通知只执行一次。
            if (Interlocked.Exchange(ref _revoked, 1) == 1) return;

            // The message ends with a fixed line saying the login was ended, the cache cleared and
            // the windows closed.
            _lastMessage = "授权状态已同步：\r\n\r\n" +
                (string.IsNullOrWhiteSpace(message) ? "授权已被回收。" : message) +
                "\r\n\r\n本机已自动退出登录、清理授权缓存，并关闭已打开的业务窗口。";

            try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", false); } catch { }
            try { AppDomain.CurrentDomain.SetData("QUANTUM_SERVER_REVOKED", true); } catch { }
            try { SaCommercialBindingClient.NotifyAuthorizationRevoked(); } catch { }

            // Artifacts are cleared in revocation mode before the session is cleared.
            try { SaLicenseClient.ClearAllAuthorizationArtifactsForRevocation(); } catch { }
            try { QuantumAuthState.ClearMemoryOnly(); } catch { }
            try { QuantumSession.Logout(); } catch { }
            try { ResetCachedUnlockFlagsFast(); } catch { }
            try { CloseBusinessWindows(); } catch { }
            try { SaClientIssueReporter.ReportAuthIssue("error", "AUTH_HARD_REVOKED_LOCAL_CACHE_CLEARED", "auth.revocation", "QuantumRevocationGuard", _lastMessage, null, null); } catch { }
            // Shares the _notified latch with the offline lock popup; if that popup already fired,
            // no revocation box appears.
            NotifyRevokedOnce();
        }

        /// <summary>
        /// Called when the integrity guard locks. It records the reason, clears the unlock flags,
        /// closes business windows and reports the lock, without touching the revoked or offline
        /// flags.
        /// </summary>
        internal static void OnAuthorizationIntegrityLocked(string reason)
        {
            try
            {
                _lastMessage = string.IsNullOrWhiteSpace(reason) ? "授权完整性校验失败，已锁定。" : reason;
                try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", false); } catch { }
                try { ResetCachedUnlockFlagsFast(); } catch { }
                try { CloseBusinessWindows(); } catch { }
                try { SaClientIssueReporter.ReportAuthIssue("error", "AUTH_INTEGRITY_LOCKED", "auth.integrity", "SaAuthorizationIntegrityGuard", _lastMessage, null, null); } catch { }
            }
            catch { }
        }

        private static void NotifyOfflineLockedOnce()
        {
            // The suppressor check comes first, so a suppressed popup leaves the latch free for a
            // later revocation box.
            if (QuantumPopupSuppressor.ShouldSuppress("OFFLINE_AUTH_NOTICE")) return;

            // Only the first caller after a reset shows the popup.
            if (Interlocked.CompareExchange(ref _notified, 1, 0) != 0) return;

            try
            {
                Control ui = MissionPlanner.MainV2.instance;
                // Without a created main window handle the latch is used up and no popup is shown.
                if (ui != null && ui.IsHandleCreated)
                {
                    ui.BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            QuantumPopupSuppressor.ShowWarningWithDailySuppress(
                                MissionPlanner.MainV2.instance,
                                _lastMessage,
                                "授权需要联网校验",
                                "OFFLINE_AUTH_NOTICE",
                                MessageBoxIcon.Warning);
                        }
                        catch { }
                    }));
                }
            }
            catch { }
        }

        private static void NotifyRevokedOnce()
        {
            // No suppressor is consulted, but a latch already taken by an offline popup blocks
            // this box.
            if (Interlocked.CompareExchange(ref _notified, 1, 0) != 0) return;

            try
            {
                Control ui = MissionPlanner.MainV2.instance;
                if (ui != null && ui.IsHandleCreated)
                {
                    ui.BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            MessageBox.Show(
                                MissionPlanner.MainV2.instance,
                                _lastMessage,
                                "授权已失效",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                        }
                        catch { }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Each listed type name is looked up across loaded assemblies; a type or field that is
        /// absent is skipped without error.
        /// </summary>
        private static void ResetCachedUnlockFlagsFast()
        {
            // 按固定类型名清除各业务类型的静态 _unlocked 标志，
            // 不做全程序域的反射遍历，避免卡住界面。
            TryResetStaticBool("RotateWaypointsPlugin1.RelativeInsertWaypointsPlugin", "_unlocked");
            TryResetStaticBool("RotateWaypointsPlugin.RotateWaypointsPlugin", "_unlocked");
            TryResetStaticBool("MPGroundStation.LatLonConverterForm", "_unlocked");
            TryResetStaticBool("MPWaypointTool.WaypointGeneratorForm", "_unlocked");
            TryResetStaticBool("RotateWaypointsPlugin1.WaypointShiftDialog", "_unlocked");
        }

        private static void TryResetStaticBool(string typeName, string fieldName)
        {
            try
            {
                // The search stops at the first assembly that defines the type, whether or not the
                // field exists there.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = null;
                    try { t = asm.GetType(typeName, false); }
                    catch { }
                    if (t == null) continue;

                    FieldInfo fi = t.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    // Only static bool fields are written; a field of any other type is left
                    // unchanged.
                    if (fi != null && fi.FieldType == typeof(bool))
                        fi.SetValue(null, false);
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Closes the plugin's business forms on the UI thread. The _closingForms latch keeps
        /// overlapping requests from queuing a second pass until the first releases it.
        /// </summary>
        private static void CloseBusinessWindows()
        {
            // 窗口必须在 UI 线程关闭；_closingForms 防止重复排队。
            if (Interlocked.CompareExchange(ref _closingForms, 1, 0) != 0) return;

            Action action = delegate
            {
                try
                {
                    // Copies the open forms first, because closing a form changes
                    // Application.OpenForms during the loop.
                    List<Form> forms = new List<Form>();
                    for (int i = 0; i < Application.OpenForms.Count; i++)
                    {
                        Form f = Application.OpenForms[i];
                        if (f != null) forms.Add(f);
                    }

                    foreach (Form f in forms)
                    {
                        try
                        {
                            if (f == null || f.IsDisposed) continue;
                            // Only names matched by IsPluginBusinessForm are closed; a form that
                            // throws on close is skipped and the loop goes on.
                            if (!IsPluginBusinessForm(f)) continue;
                            f.Close();
                        }
                        catch { }
                    }
                }
                finally
                {
                    // Released in finally, even when enumeration throws, so a later close request
                    // can run.
                    Interlocked.Exchange(ref _closingForms, 0);
                }
            };

            try
            {
                // With a created main window the action is marshaled when needed; otherwise it
                // runs on the current thread.
                Control ui = MissionPlanner.MainV2.instance;
                if (ui != null && ui.IsHandleCreated)
                {
                    if (ui.InvokeRequired)
                        ui.BeginInvoke(action);
                    else
                        action();
                    return;
                }
            }
            catch { }

            // MainV2 不可用时再尝试直接在当前线程执行 (多半是 UI 线程)
            try { action(); }
            catch { Interlocked.Exchange(ref _closingForms, 0); }
        }

        private static bool IsPluginBusinessForm(Form f)
        {
            // Matching is by substring of the full type name, ignoring case, so a type whose name
            // contains a listed name also matches.
            string name = f.GetType().FullName ?? "";

            // 登录窗口不关闭，避免打断用户正在进行的登录。
            if (name.IndexOf("QuantumLoginForm", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // The login form is checked first, so a name containing both the login form name and a
            // business form name stays open.
            if (name.IndexOf("ActivateCurrentDeviceForm", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("RiwpHostForm", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("RotateToolForm", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("WaypointShiftDialog", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("QuickHomeRelativeForm", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("WaypointGeneratorForm", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("MiniInsertToolForm", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("LandingPointGeneratorForm", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("LatLonConverterForm", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("AddAuthorizedDeviceForm", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }
    }
}
