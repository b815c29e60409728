/*
 * Acts on server-signed authorization directives for this device. A directive can come from the
 * current local license, from a separate signed envelope, or from an envelope saved earlier on
 * disk; each one is verified and then routed through ProcessVerifiedDirective, which rejects it,
 * ignores a replay, forces logout, defers, or starts a plugin payload update. Replay protection
 * keeps up to 64 consumed directive records in memory behind the Sync lock and mirrors them to a
 * DPAPI-protected file in a per-install state directory. A version counter lets background
 * persistence keep writing until the file matches memory. Deferred envelopes are saved with the
 * public key that verified them. Disk and DPAPI work is kept off the WinForms UI thread: there,
 * cache loading is skipped, replays are assumed while the cache is unloaded, and writes and
 * deletes are queued to the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// All state is static and shared across threads; the fields below are guarded by Sync or
    /// accessed through Interlocked and Volatile calls.
    /// </summary>
    internal static class SaAuthorizationDirectiveCoordinator
    {
        /// <summary>
        /// Outcome of handling one directive. Callers use it to decide whether a saved pending
        /// envelope is kept (None, Deferred) or deleted (every other value).
        /// </summary>
        internal enum ProcessResult
        {
            /// <summary>
            /// Nothing to act on: no readable license, an empty envelope, an empty action, or a
            /// protocol-2 durable grant.
            /// </summary>
            None,
            /// <summary>
            /// The nonce was already recorded, or the directive is older than the newest recorded
            /// one, or the replay cache was still unloaded on the UI thread.
            /// </summary>
            Ignored,
            /// <summary>
            /// Valid but not run now: its timing rule says wait, no usable owner form exists,
            /// interactive payloads are not allowed, or starting the update threw.
            /// </summary>
            Deferred,
            /// <summary>
            /// A session-ending action was recorded as consumed and handed to the server-driven
            /// logout.
            /// </summary>
            ForceLoggedOut,
            /// <summary>
            /// The payload download was started and the directive was recorded as consumed.
            /// </summary>
            UpdateStarted,
            /// <summary>
            /// Verification, validation or payload field checks failed; the reason is logged
            /// through RecordRejected.
            /// </summary>
            Rejected
        }

        /// <summary>
        /// Single-slot file holding a deferred envelope and its key, DPAPI-protected, under
        /// StateDirectory.
        /// </summary>
        private const string PendingEnvelopeFileName = "pending-directive.bin";
        /// <summary>
        /// DPAPI-protected newline-separated replay records, under StateDirectory.
        /// </summary>
        private const string ReplayStateFileName = "directive-state.bin";
        /// <summary>
        /// Guards the replay list, nonce set, highest issued time and version counter, and
        /// serializes reads, writes and deletes of the pending-envelope file.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Consumed directive records, newest first, capped at 64; each line has the form parsed by
        /// TryParseReplayRecord.
        /// </summary>
        private static readonly List<string> ReplayRecords = new List<string>();
        /// <summary>
        /// Nonces taken from ReplayRecords for fast lookup; rebuilt whenever the list changes.
        /// </summary>
        private static readonly HashSet<string> ReplayNonces = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set to 1 while a queued dispatch is in flight, so QueueCurrentSignedLicenseDirective
        /// collapses overlapping requests into one.
        /// </summary>
        private static int _interactiveDispatchQueued;
        /// <summary>
        /// Largest issuedAt among the cached records; a directive issued strictly earlier counts as
        /// a replay.
        /// </summary>
        private static long _replayHighestIssuedAt;
        /// <summary>
        /// Set to 1 once the replay file has been read into memory, even if it was empty or
        /// unreadable; accessed with Volatile.
        /// </summary>
        private static int _replayCacheLoaded;
        /// <summary>
        /// Set to 1 while a background persistence work item is queued or running.
        /// </summary>
        private static int _replayPersistQueued;
        /// <summary>
        /// Incremented under Sync on every change to the replay records; compared with
        /// _lastPersistedReplayStateVersion to tell whether the file is stale.
        /// </summary>
        private static long _replayStateVersion;
        private static long _lastPersistedReplayStateVersion;

        /// <summary>
        /// Decides from a device status reply whether this session must end, and fills reason with
        /// the server message or a fixed one. A null status returns false. Below protocol 2, the
        /// server's ForceLogout flag decides directly. Otherwise the local license is read, even if
        /// expired, and compared. A newer device-binding generation on the server forces logout
        /// whenever the local generation is positive. A newer session generation counts only when
        /// the local license is itself below protocol 2. Example: local binding 3 and status 4
        /// gives true; local binding 0 skips that check.
        /// </summary>
        internal static bool ShouldForceLogoutFromStatus(
            SaLicenseClient.DeviceStatusResult status,
            out string reason)
        {
            reason = string.Empty;
            if (status == null)
            {
                return false;
            }

            if (status.AuthProtocol < 2 && status.ForceLogout)
            {
                reason = string.IsNullOrWhiteSpace(status.ForceLogoutReason)
                    ? "服务器要求当前设备重新登录。"
                    : status.ForceLogoutReason;
                return true;
            }

            SaLicenseVerifier.LicenseInfo current;
            string verifyReason;
            // If no local license can be read, there is nothing to compare, so the status alone
            // does not force logout.
            if (!TryReadCurrentLicense(true, out current, out verifyReason) || current == null)
            {
                return false;
            }

            if (
                current.DeviceBindingGeneration > 0
                && status.DeviceBindingGeneration > current.DeviceBindingGeneration
            )
            {
                reason = "账号设备绑定已经迁移或重置，当前设备的旧绑定已经失效。";
                return true;
            }

            if (
                current.AuthProtocol < 2
                && current.SessionGeneration > 0
                && status.SessionGeneration > current.SessionGeneration
            )
            {
                reason = "服务器会话代际已经更新，当前登录会话已被强制退出。";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the directive carried inside the local license; expired licenses are still
        /// accepted, so expiry-triggered directives can fire. Unlike the envelope path, a Deferred
        /// result saves nothing, because the license stays on disk and is read again on the next
        /// call.
        /// </summary>
        internal static ProcessResult ProcessCurrentSignedLicense(
            Form owner,
            bool allowInteractivePayload,
            string trigger)
        {
            SaLicenseVerifier.LicenseInfo current;
            string reason;
            if (!TryReadCurrentLicense(true, out current, out reason) || current == null)
            {
                return ProcessResult.None;
            }

            return ProcessVerifiedDirective(current, owner, allowInteractivePayload, trigger);
        }

        /// <summary>
        /// Verifies an envelope against the installed public key, then processes it. Only a
        /// Deferred result stores the raw envelope, so that ProcessPendingDirective or the queued
        /// dispatcher can retry it later.
        /// </summary>
        internal static ProcessResult ProcessSignedDirectiveEnvelope(
            string envelopeJson,
            Form owner,
            bool allowInteractivePayload,
            string trigger)
        {
            if (string.IsNullOrWhiteSpace(envelopeJson))
            {
                return ProcessResult.None;
            }

            SaLicenseVerifier.LicenseInfo info;
            string reason;
            if (!TryVerifySignedEnvelope(envelopeJson, out info, out reason) || info == null)
            {
                RecordRejected(trigger, reason);
                return ProcessResult.Rejected;
            }

            ProcessResult result = ProcessVerifiedDirective(
                info,
                owner,
                allowInteractivePayload,
                trigger
            );
            if (result == ProcessResult.Deferred)
            {
                SavePendingEnvelope(envelopeJson);
            }

            return result;
        }

        /// <summary>
        /// Retries the envelope saved by SavePendingEnvelope, verifying it with the key stored
        /// beside it, or with the installed key if none was stored. If verification fails, the file
        /// is deleted. After processing, the file is kept only for None and Deferred, the outcomes
        /// that may succeed on a later attempt.
        /// </summary>
        internal static ProcessResult ProcessPendingDirective(
            Form owner,
            bool allowInteractivePayload
        )
        {
            string envelope;
            string publicKeyPem;
            if (!ReadPendingEnvelope(out envelope, out publicKeyPem)
                || string.IsNullOrWhiteSpace(envelope))
            {
                return ProcessResult.None;
            }

            SaLicenseVerifier.LicenseInfo info;
            string reason;
            if (
                !TryVerifySignedEnvelope(envelope, publicKeyPem, out info, out reason)
                || info == null
            )
            {
                RecordRejected("pending", reason);
                DeletePendingEnvelope();
                return ProcessResult.Rejected;
            }

            ProcessResult result = ProcessVerifiedDirective(
                info,
                owner,
                allowInteractivePayload,
                "pending"
            );
            if (
                result == ProcessResult.Ignored
                || result == ProcessResult.ForceLoggedOut
                || result == ProcessResult.UpdateStarted
                || result == ProcessResult.Rejected
            )
            {
                DeletePendingEnvelope();
            }

            return result;
        }

        /// <summary>
        /// Fire-and-forget form. A thread-pool worker loads replay state, reads the local license
        /// and any pending envelope, then marshals processing onto the host main window's thread
        /// with interactive payloads allowed. The flag stays at 1 until that UI callback finishes
        /// or the dispatch is abandoned, so calls made in the meantime return at once.
        /// </summary>
        internal static void QueueCurrentSignedLicenseDirective(string trigger)
        {
            if (Interlocked.CompareExchange(ref _interactiveDispatchQueued, 1, 0) != 0)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                SaLicenseVerifier.LicenseInfo current = null;
                SaLicenseVerifier.LicenseInfo pending = null;
                bool dispatchCurrent = false;
                bool dispatchPending = false;
                bool deletePending = false;
                try
                {
                    // Loading here, off the UI thread, lets the later IsReplay checks on the UI
                    // thread find the cache ready, instead of treating every directive as a
                    // replay.
                    EnsureReplayCacheLoadedOnWorker();
                    string reason;
                    dispatchCurrent = TryReadCurrentLicense(true, out current, out reason)
                        && current != null;

                    string envelope;
                    string publicKeyPem;
                    if (ReadPendingEnvelope(out envelope, out publicKeyPem)
                        && !string.IsNullOrWhiteSpace(envelope))
                    {
                        dispatchPending = TryVerifySignedEnvelope(
                            envelope,
                            publicKeyPem,
                            out pending,
                            out reason
                        ) && pending != null;
                        // An envelope that no longer verifies is discarded rather than kept for
                        // another attempt.
                        if (!dispatchPending)
                        {
                            deletePending = true;
                        }
                    }
                }
                catch
                {
                }
                // Deletion runs only when verification actually returned false; an exception above
                // leaves deletePending unset.
                if (deletePending)
                {
                    try
                    {
                        DeletePendingEnvelope();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    Control shell = null;
                    try
                    {
                        shell = MissionPlanner.MainV2.instance;
                    }
                    catch
                    {
                    }

                    // BeginInvoke cannot run without a created handle, so the flag is released
                    // here. On the other path, the callback's finally block releases it.
                    if (shell == null || !shell.IsHandleCreated)
                    {
                        Interlocked.Exchange(ref _interactiveDispatchQueued, 0);
                        return;
                    }

                    // Copies are fixed before BeginInvoke, so the UI callback uses the values
                    // computed on this worker.
                    SaLicenseVerifier.LicenseInfo currentCapture = current;
                    SaLicenseVerifier.LicenseInfo pendingCapture = pending;
                    bool dispatchCurrentCapture = dispatchCurrent;
                    bool dispatchPendingCapture = dispatchPending;
                    shell.BeginInvoke((Action)delegate
                    {
                        try
                        {
                            // The owner is fetched again on the UI thread when the callback runs;
                            // ProcessVerifiedDirective treats a null or disposed owner as Deferred
                            // for payload actions.
                            Form owner = MissionPlanner.MainV2.instance;
                            if (dispatchCurrentCapture && currentCapture != null)
                            {
                                // The result is not used: a directive from the current license has
                                // no saved file to clean up.
                                ProcessVerifiedDirective(currentCapture, owner, true, trigger);
                            }
                            if (dispatchPendingCapture && pendingCapture != null)
                            {
                                ProcessResult pendingResult = ProcessVerifiedDirective(
                                    pendingCapture,
                                    owner,
                                    true,
                                    "pending"
                                );
                                // Same keep-or-delete rule as ProcessPendingDirective.
                                if (
                                    pendingResult == ProcessResult.Ignored
                                    || pendingResult == ProcessResult.ForceLoggedOut
                                    || pendingResult == ProcessResult.UpdateStarted
                                    || pendingResult == ProcessResult.Rejected
                                )
                                {
                                    DeletePendingEnvelope();
                                }
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _interactiveDispatchQueued, 0);
                        }
                    });
                }
                catch
                {
                    // Reached when BeginInvoke itself throws; the callback will not run, so the
                    // flag is released here.
                    Interlocked.Exchange(ref _interactiveDispatchQueued, 0);
                }
            });
        }

        /// <summary>
        /// Central decision for an already verified directive. The order matters. The action is
        /// normalized, then validated (nonce, time window, supported action), then checked for
        /// replay before anything runs, so a consumed directive yields Ignored. Session-ending
        /// actions are recorded before the logout call. Payload actions must pass the timing rule
        /// and have a live owner, a 64-hex SHA-256 and an HTTPS URL before the update starts. A
        /// payload directive is recorded as consumed only after the update has started.
        /// </summary>
        private static ProcessResult ProcessVerifiedDirective(
            SaLicenseVerifier.LicenseInfo info,
            Form owner,
            bool allowInteractivePayload,
            string trigger
        )
        {
            // Protocol-2 licenses with this purpose string carry a grant, not a directive, and are
            // not acted on here.
            if (
                info != null
                && info.AuthProtocol >= 2
                && string.Equals(info.Purpose, "RWPG-DURABLE-GRANT-V2", StringComparison.Ordinal)
            )
            {
                return ProcessResult.None;
            }

            string action = NormalizeAction(info);
            if (string.IsNullOrWhiteSpace(action))
            {
                return ProcessResult.None;
            }

            string reason;
            if (!ValidateDirective(info, action, out reason))
            {
                RecordRejected(trigger, reason);
                return ProcessResult.Rejected;
            }
            if (IsReplay(info.DirectiveNonce, info.DirectiveIssuedAt))
            {
                return ProcessResult.Ignored;
            }

            // The replay record is written before the logout call runs.
            if (IsForceLogoutAction(action))
            {
                MarkConsumed(info.DirectiveNonce, info.DirectiveIssuedAt, action);
                QuantumRevocationGuard.ForceLogoutFromServer(
                    string.IsNullOrWhiteSpace(info.ClientDirective)
                        ? "服务器要求当前设备重新登录。"
                        : "服务器授权指令：" + info.ClientDirective
                );
                return ProcessResult.ForceLoggedOut;
            }

            // ValidateDirective already limits actions to the logout and payload sets, so this
            // branch re-checks the same sets.
            if (!IsPayloadAction(action))
            {
                RecordRejected(trigger, "未知授权客户端指令：" + action);
                return ProcessResult.Rejected;
            }

            // Timing comes from the directive's trigger and the authorization expiry; see
            // ShouldRunPayloadNow.
            if (!ShouldRunPayloadNow(info, action))
            {
                return ProcessResult.Deferred;
            }

            // A payload update needs a live owner form. Non-interactive callers get Deferred,
            // which makes the envelope path save the envelope for later.
            if (!allowInteractivePayload || owner == null || owner.IsDisposed)
            {
                return ProcessResult.Deferred;
            }
            if (
                string.IsNullOrWhiteSpace(info.PayloadDownloadUrl)
                || !IsValidSha256(info.PayloadSha256)
            )
            {
                RecordRejected(trigger, "服务器签名插件更新指令缺少 DLL 下载地址或有效 SHA-256。");
                return ProcessResult.Rejected;
            }
            if (!IsTrustedPayloadUrl(info.PayloadDownloadUrl))
            {
                RecordRejected(trigger, "插件更新 DLL 下载地址必须使用 HTTPS。当前指令已拒绝。");
                return ProcessResult.Rejected;
            }

            try
            {
                string currentVersion = SaClientBuildInfo.ProductVersion;
                // When no version is given, a placeholder label names the target by kind:
                // login-shell actions versus full or authorized payloads.
                string targetPayloadVersion = string.IsNullOrWhiteSpace(info.PayloadVersion)
                    ? (IsLoginShellAction(action) ? "login-shell" : "authorized-payload")
                    : info.PayloadVersion.Trim();
                SaPluginUpdateCoordinator.BeginUpdate(
                    info.PayloadDownloadUrl.Trim(),
                    info.PayloadSha256.Trim(),
                    null,
                    owner,
                    currentVersion,
                    targetPayloadVersion
                );
                // Reached only if BeginUpdate returns without throwing. A throw leads to Deferred
                // with no replay record, so the same directive can be tried again.
                MarkConsumed(info.DirectiveNonce, info.DirectiveIssuedAt, action);
                // Clears any saved envelope, whichever path supplied this directive.
                DeletePendingEnvelope();
                return ProcessResult.UpdateStarted;
            }
            catch (Exception exception)
            {
                try
                {
                    SaBinaryBlackBoxLog.RecordException(
                        "AuthDirective",
                        "PayloadUpdateFailed",
                        exception,
                        "action",
                        action,
                        "trigger",
                        trigger ?? string.Empty
                    );
                }
                catch
                {
                }
                return ProcessResult.Deferred;
            }
        }

        /// <summary>
        /// Reads and verifies this device's local license from the application base directory.
        /// allowExpired selects the verifier that accepts expired licenses for offline use; every
        /// caller here passes true. An exception becomes false, with its message as reason.
        /// </summary>
        private static bool TryReadCurrentLicense(
            bool allowExpired,
            out SaLicenseVerifier.LicenseInfo info,
            out string reason
        )
        {
            info = null;
            reason = string.Empty;
            try
            {
                string pluginDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string deviceB64;
                if (!SaDeviceIdentity.TryGetDeviceB64(pluginDirectory, out deviceB64, out reason))
                {
                    return false;
                }

                return allowExpired
                    ? SaLicenseVerifier.TryVerifyLocalLicenseAllowExpiredForOffline(
                        pluginDirectory,
                        deviceB64,
                        out info,
                        out reason
                    )
                    : SaLicenseVerifier.TryVerifyLocalLicense(
                        pluginDirectory,
                        deviceB64,
                        out info,
                        out reason
                    );
            }
            catch (Exception exception)
            {
                reason = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Convenience overload: an empty key makes verification use the installed public key.
        /// </summary>
        private static bool TryVerifySignedEnvelope(
            string envelopeJson,
            out SaLicenseVerifier.LicenseInfo info,
            out string reason
        )
        {
            return TryVerifySignedEnvelope(envelopeJson, string.Empty, out info, out reason);
        }

        /// <summary>
        /// Full envelope check. It verifies the signature against the given PEM key, or against the
        /// protected installed key when none is given. It then parses the signed payload as
        /// directive data, requires the payload's device id to equal this machine's, and runs the
        /// license-generation check. Each failure returns false with reason set; exceptions are
        /// reported the same way.
        /// </summary>
        private static bool TryVerifySignedEnvelope(
            string envelopeJson,
            string trustedPublicKeyPem,
            out SaLicenseVerifier.LicenseInfo info,
            out string reason
        )
        {
            info = null;
            reason = string.Empty;
            try
            {
                string publicKeyPem = trustedPublicKeyPem;
                if (
                    string.IsNullOrWhiteSpace(publicKeyPem)
                    && !SaAuthorizationIntegrityGuard.TryReadProtectedText(
                        SaAuthorizationIntegrityGuard.PublicKeyPath,
                        out publicKeyPem,
                        out reason
                    )
                )
                {
                    return false;
                }
                byte[] payload;
                if (
                    !SaLicenseVerifier.TryVerifyEnvelope(
                        publicKeyPem,
                        envelopeJson,
                        out payload,
                        out reason
                    )
                )
                {
                    return false;
                }

                // The verifier returns raw signed bytes; they are decoded as UTF-8 before parsing.
                string payloadText = Encoding.UTF8.GetString(payload);
                if (
                    !SaLicenseVerifier.TryParseDirectivePayload(payloadText, out info, out reason)
                    || info == null
                )
                {
                    return false;
                }
                string currentDevice;
                if (
                    !SaDeviceIdentity.TryGetDeviceB64(
                        AppDomain.CurrentDomain.BaseDirectory,
                        out currentDevice,
                        out reason
                    )
                )
                {
                    return false;
                }
                // A blank device field fails as well, so a directive must name this device
                // explicitly.
                if (
                    string.IsNullOrWhiteSpace(info.Device)
                    || !string.Equals(info.Device, currentDevice, StringComparison.Ordinal)
                )
                {
                    reason = "签名授权指令与当前设备不匹配。";
                    return false;
                }
                string generationReason;
                if (
                    !SaAuthorizationIntegrityGuard.ValidateIncomingSignedLicenseGeneration(
                        info,
                        out generationReason
                    )
                )
                {
                    reason = generationReason;
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                reason = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Picks one trimmed, lowercase action string: the ForceLogout flag wins, then
        /// PayloadAction, then ClientDirective. Example: ForceLogout false and PayloadAction "
        /// Install_Login_Shell " give install_login_shell. An empty result means there is nothing
        /// to do.
        /// </summary>
        private static string NormalizeAction(SaLicenseVerifier.LicenseInfo info)
        {
            if (info == null)
            {
                return string.Empty;
            }
            if (info.ForceLogout)
            {
                return "force_logout";
            }
            if (!string.IsNullOrWhiteSpace(info.PayloadAction))
            {
                return info.PayloadAction.Trim().ToLowerInvariant();
            }
            if (!string.IsNullOrWhiteSpace(info.ClientDirective))
            {
                return info.ClientDirective.Trim().ToLowerInvariant();
            }
            return string.Empty;
        }

        /// <summary>
        /// Requires a nonce, a positive issued time earlier than the expiry, and a current time
        /// inside that window. The issued time may be up to 120 seconds ahead of the local clock.
        /// Example: issued 1000 and expires 1600; now 880 passes, 879 fails as issued in the
        /// future, and 1600 fails as expired.
        /// </summary>
        private static bool ValidateDirective(
            SaLicenseVerifier.LicenseInfo info,
            string action,
            out string reason
        )
        {
            reason = string.Empty;
            if (info == null)
            {
                reason = "授权指令为空。";
                return false;
            }
            if (string.IsNullOrWhiteSpace(info.DirectiveNonce))
            {
                reason = "授权指令缺少防重放 nonce。";
                return false;
            }
            if (info.DirectiveIssuedAt <= 0 || info.DirectiveExpiresAt <= info.DirectiveIssuedAt)
            {
                reason = "授权指令缺少有效的签发时间或到期时间。";
                return false;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (now < info.DirectiveIssuedAt - 120L)
            {
                reason = "授权指令签发时间超前。";
                return false;
            }
            if (info.DirectiveExpiresAt > 0 && now >= info.DirectiveExpiresAt)
            {
                reason = "授权指令已经过期。";
                return false;
            }
            if (!IsForceLogoutAction(action) && !IsPayloadAction(action))
            {
                reason = "不支持的授权指令：" + action;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decides timing from the authorization expiry, falling back to the Exp Unix time when
        /// AuthorizationExpiresAtUtc is unset. Expiry-triggered directives run only once that time
        /// is known and reached. Login-shell actions otherwise run at once. Other payloads run only
        /// before expiry, or when no expiry is known. Example: trigger trial_expiry with expiry an
        /// hour away returns false, so the caller defers.
        /// </summary>
        private static bool ShouldRunPayloadNow(SaLicenseVerifier.LicenseInfo info, string action)
        {
            string trigger = (info.PayloadActionTrigger ?? string.Empty).Trim().ToLowerInvariant();
            DateTime expiresAt = info.AuthorizationExpiresAtUtc;
            if (expiresAt == DateTime.MinValue && info.Exp > 0)
            {
                expiresAt = DateTimeOffset.FromUnixTimeSeconds(info.Exp).UtcDateTime;
            }
            if (
                string.Equals(trigger, "authorization_expiry", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trigger, "trial_expiry", StringComparison.OrdinalIgnoreCase)
            )
            {
                return expiresAt != DateTime.MinValue && DateTime.UtcNow >= expiresAt;
            }
            if (IsLoginShellAction(action))
            {
                return true;
            }
            return expiresAt == DateTime.MinValue || DateTime.UtcNow < expiresAt;
        }

        /// <summary>
        /// Actions that end the session. Case is ignored here, although NormalizeAction has already
        /// lowercased the action.
        /// </summary>
        private static bool IsForceLogoutAction(string action)
        {
            return string.Equals(action, "force_logout", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "session_revoke", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "session_revoked", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "device_replaced", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Payload installs: the login-shell group plus the full and authorized payload installs.
        /// </summary>
        private static bool IsPayloadAction(string action)
        {
            return IsLoginShellAction(action)
                || string.Equals(action, "install_full_payload", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "install_authorized_payload", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Actions that install the login shell; in ShouldRunPayloadNow they skip the
        /// not-yet-expired rule unless an expiry trigger is set.
        /// </summary>
        private static bool IsLoginShellAction(string action)
        {
            return string.Equals(action, "install_login_shell", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "remove_function_payload", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "refund_revoke", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "trial_expired", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts any absolute URL whose scheme is https.
        /// </summary>
        private static bool IsTrustedPayloadUrl(string url)
        {
            Uri parsed;
            return Uri.TryCreate(url, UriKind.Absolute, out parsed)
                && string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts exactly 64 hex digits after trimming, in either case: the text form of a 32-byte
        /// SHA-256 digest.
        /// </summary>
        private static bool IsValidSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != 64)
            {
                return false;
            }

            string text = value.Trim();
            for (int index = 0; index < text.Length; index++)
            {
                char item = text[index];
                bool hex = (item >= '0' && item <= '9') || (item >= 'a' && item <= 'f') || (item >= 'A' && item <= 'F');
                if (!hex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true for a nonce already recorded, or for a positive issuedAt strictly older
        /// than the newest recorded directive. Example: newest recorded 2000; a fresh nonce issued
        /// at 1999 is a replay, while one issued at 2000 is not.
        /// </summary>
        private static bool IsReplay(string nonce, long issuedAt)
        {
            if (IsLikelyWinFormsUiThread() && Volatile.Read(ref _replayCacheLoaded) == 0)
            {
                // First-run cold start can happen synchronously on the login/main
                // UI thread. Never touch DPAPI or first-run replay-state creation
                // there; the background initializer owns the write path.
                return true;
            }

            // Reached only off the UI thread, or once the cache is loaded, where reading the file
            // is allowed.
            if (Volatile.Read(ref _replayCacheLoaded) == 0)
            {
                EnsureReplayCacheLoadedOnWorker();
            }

            lock (Sync)
            {
                if (!string.IsNullOrWhiteSpace(nonce) && ReplayNonces.Contains(nonce))
                {
                    return true;
                }
                return issuedAt > 0L && _replayHighestIssuedAt > issuedAt;
            }
        }

        /// <summary>
        /// Puts a record for this directive first, then keeps at most 63 older records with a
        /// different nonce, dropping any that no longer parse. It then rebuilds the nonce set and
        /// the highest issued time from the list and increments the version. Persistence follows:
        /// queued on the UI thread, written synchronously on other threads.
        /// </summary>
        private static void MarkConsumed(string nonce, long issuedAt, string action)
        {
            if (Volatile.Read(ref _replayCacheLoaded) == 0)
            {
                if (IsLikelyWinFormsUiThread())
                {
                    // A consume operation on the UI thread is a best-effort
                    // durability step too. If the replay cache has not been
                    // initialized yet, the worker-side initializer or the first
                    // non-UI consume path will create it later.
                    return;
                }
                EnsureReplayCacheLoadedOnWorker();
            }

            lock (Sync)
            {
                string record = BuildReplayRecord(nonce, issuedAt, action);
                List<string> updated = new List<string>(64);
                updated.Add(record);
                for (int index = 0; index < ReplayRecords.Count && updated.Count < 64; index++)
                {
                    string existingNonce;
                    long existingIssuedAt;
                    if (!TryParseReplayRecord(ReplayRecords[index], out existingNonce, out existingIssuedAt))
                    {
                        continue;
                    }
                    // A blank nonce turns off de-duplication, so all older valid records are kept
                    // up to the cap.
                    if (
                        string.IsNullOrWhiteSpace(nonce)
                        || !string.Equals(existingNonce, nonce, StringComparison.Ordinal)
                    )
                    {
                        updated.Add(ReplayRecords[index]);
                    }
                }

                ReplayRecords.Clear();
                ReplayRecords.AddRange(updated);
                ReplayNonces.Clear();
                // Because the floor is rebuilt from the trimmed list, a directive pushed out past
                // 64 entries no longer raises it.
                _replayHighestIssuedAt = 0L;
                for (int index = 0; index < ReplayRecords.Count; index++)
                {
                    string cachedNonce;
                    long cachedIssuedAt;
                    if (!TryParseReplayRecord(ReplayRecords[index], out cachedNonce, out cachedIssuedAt))
                    {
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(cachedNonce))
                    {
                        ReplayNonces.Add(cachedNonce);
                    }
                    if (cachedIssuedAt > _replayHighestIssuedAt)
                    {
                        _replayHighestIssuedAt = cachedIssuedAt;
                    }
                }
                // Incremented inside the lock, so a snapshot taken under the same lock pairs the
                // records with the exact version they represent.
                Interlocked.Increment(ref _replayStateVersion);
            }

            if (IsLikelyWinFormsUiThread())
            {
                QueueReplayStatePersistence();
            }
            else
            {
                PersistReplayStateUntilCurrent();
            }
        }

        /// <summary>
        /// Loads the persisted replay file once, and only off the UI thread. The file is read and
        /// parsed outside the lock, keeping the first 64 parseable lines in trimmed form. A missing
        /// or unreadable file gives an empty cache that is still marked loaded.
        /// </summary>
        private static void EnsureReplayCacheLoadedOnWorker()
        {
            if (Volatile.Read(ref _replayCacheLoaded) != 0)
            {
                return;
            }

            if (IsLikelyWinFormsUiThread())
            {
                // Never let a cold first-run DPAPI operation block the MP UI.
                // The durable replay file is loaded by a normal worker thread.
                return;
            }

            string state = ReadProtectedText(ReplayStatePath);
            List<string> records = new List<string>(64);
            HashSet<string> nonces = new HashSet<string>(StringComparer.Ordinal);
            long highestIssuedAt = 0L;
            if (!string.IsNullOrWhiteSpace(state))
            {
                // Carriage returns are removed, so CRLF and LF files parse the same way.
                string[] lines = state.Replace("\r", string.Empty).Split('\n');
                for (int index = 0; index < lines.Length && records.Count < 64; index++)
                {
                    string nonce;
                    long issuedAt;
                    if (!TryParseReplayRecord(lines[index], out nonce, out issuedAt))
                    {
                        continue;
                    }
                    string canonical = lines[index].Trim();
                    records.Add(canonical);
                    if (!string.IsNullOrWhiteSpace(nonce))
                    {
                        nonces.Add(nonce);
                    }
                    if (issuedAt > highestIssuedAt)
                    {
                        highestIssuedAt = issuedAt;
                    }
                }
            }

            lock (Sync)
            {
                // Another thread may have populated fresh in-memory replay data
                // while DPAPI was reading from disk. The in-memory cache wins,
                // so a late disk read can never erase a just-consumed directive.
                if (_replayCacheLoaded == 0)
                {
                    ReplayRecords.Clear();
                    ReplayRecords.AddRange(records);
                    ReplayNonces.Clear();
                    foreach (string nonce in nonces)
                    {
                        ReplayNonces.Add(nonce);
                    }
                    _replayHighestIssuedAt = highestIssuedAt;
                    Volatile.Write(ref _replayCacheLoaded, 1);
                }
            }
        }

        /// <summary>
        /// Keeps one background writer at a time. When the writer finishes, the flag is cleared and
        /// the version is checked again. If a change landed after the last write, another work item
        /// is queued, so a change made between writing and clearing the flag is still saved.
        /// </summary>
        private static void QueueReplayStatePersistence()
        {
            if (Interlocked.CompareExchange(ref _replayPersistQueued, 1, 0) != 0)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    PersistReplayStateUntilCurrent();
                }
                finally
                {
                    Interlocked.Exchange(ref _replayPersistQueued, 0);
                    long currentVersion;
                    lock (Sync)
                    {
                        currentVersion = _replayStateVersion;
                    }
                    if (currentVersion != Volatile.Read(ref _lastPersistedReplayStateVersion))
                    {
                        QueueReplayStatePersistence();
                    }
                }
            });
        }

        /// <summary>
        /// Writes snapshots until the written version equals the live one. The snapshot and its
        /// version are taken together under Sync, the file is written outside the lock, and the
        /// loop repeats if MarkConsumed changed the records meanwhile. On the UI thread it hands
        /// off to the queue instead.
        /// </summary>
        private static void PersistReplayStateUntilCurrent()
        {
            if (IsLikelyWinFormsUiThread())
            {
                QueueReplayStatePersistence();
                return;
            }

            while (true)
            {
                string snapshot;
                long snapshotVersion;
                lock (Sync)
                {
                    snapshot = string.Join("\n", ReplayRecords.ToArray());
                    snapshotVersion = _replayStateVersion;
                }
                WriteProtectedText(ReplayStatePath, snapshot);
                // WriteProtectedText reports no failure, so this value is the version of the last
                // snapshot written or attempted.
                Volatile.Write(ref _lastPersistedReplayStateVersion, snapshotVersion);
                lock (Sync)
                {
                    if (_replayStateVersion == snapshotVersion)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Heuristic test: an STA thread that is running a WinForms message loop. Any exception
        /// counts as not the UI thread.
        /// </summary>
        private static bool IsLikelyWinFormsUiThread()
        {
            try
            {
                return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA
                    && System.Windows.Forms.Application.MessageLoop;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Record format is v2|issuedAt|base64(nonce)|base64(action); Base64 keeps a '|' or newline
        /// in the nonce or action from breaking the line-based file. Example: issuedAt 1700 and
        /// nonce n1 give v2|1700|bjE=| followed by the encoded action.
        /// </summary>
        private static string BuildReplayRecord(string nonce, long issuedAt, string action)
        {
            return "v2|"
                + issuedAt.ToString(CultureInfo.InvariantCulture)
                + "|"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(nonce ?? string.Empty))
                + "|"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(action ?? string.Empty));
        }

        /// <summary>
        /// Accepts the v2 form, whose nonce is Base64-decoded, and also a plain nonce|issuedAt form
        /// with a raw nonce. In both, issuedAt must parse as a positive integer and the nonce must
        /// not be blank. The action field is never read back.
        /// </summary>
        private static bool TryParseReplayRecord(string line, out string nonce, out long issuedAt)
        {
            nonce = string.Empty;
            issuedAt = 0L;
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            string[] parts = line.Trim().Split('|');
            if (parts.Length >= 4 && string.Equals(parts[0], "v2", StringComparison.Ordinal))
            {
                if (!long.TryParse(parts[1], out issuedAt) || issuedAt <= 0L)
                {
                    return false;
                }
                try
                {
                    nonce = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                    return !string.IsNullOrWhiteSpace(nonce);
                }
                catch
                {
                    return false;
                }
            }

            if (parts.Length >= 2 && long.TryParse(parts[1], out issuedAt) && issuedAt > 0L)
            {
                nonce = parts[0];
                return !string.IsNullOrWhiteSpace(nonce);
            }
            return false;
        }

        /// <summary>
        /// Stores base64(public key PEM)|base64(envelope), DPAPI-protected, in the pending file, so
        /// a later retry verifies against the key in force when the envelope was saved. Does
        /// nothing if the installed key cannot be read, and swallows every error. There is only one
        /// slot, so a new save overwrites any earlier pending envelope.
        /// </summary>
        private static void SavePendingEnvelope(string envelope)
        {
            if (string.IsNullOrWhiteSpace(envelope))
            {
                return;
            }
            try
            {
                string publicKey;
                string reason;
                if (
                    !SaAuthorizationIntegrityGuard.TryReadProtectedText(
                        SaAuthorizationIntegrityGuard.PublicKeyPath,
                        out publicKey,
                        out reason
                    )
                    || string.IsNullOrWhiteSpace(publicKey)
                )
                {
                    return;
                }
                string text = Convert.ToBase64String(Encoding.UTF8.GetBytes(publicKey))
                    + "|"
                    + Convert.ToBase64String(Encoding.UTF8.GetBytes(envelope));
                lock (Sync)
                {
                    WriteProtectedText(PendingEnvelopePath, text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reverses SavePendingEnvelope. Text with no usable separator is returned whole as the
        /// envelope with an empty key, which makes verification fall back to the installed key.
        /// Returns false for a missing, unreadable or undecodable file.
        /// </summary>
        private static bool ReadPendingEnvelope(out string envelope, out string publicKeyPem)
        {
            envelope = string.Empty;
            publicKeyPem = string.Empty;
            lock (Sync)
            {
                string text = ReadProtectedText(PendingEnvelopePath);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return false;
                }
                int separator = text.IndexOf('|');
                if (separator <= 0 || separator >= text.Length - 1)
                {
                    envelope = text;
                    return true;
                }
                try
                {
                    publicKeyPem = Encoding.UTF8.GetString(
                        Convert.FromBase64String(text.Substring(0, separator))
                    );
                    envelope = Encoding.UTF8.GetString(
                        Convert.FromBase64String(text.Substring(separator + 1))
                    );
                    return !string.IsNullOrWhiteSpace(envelope);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// On the UI thread the delete runs on the thread pool, so it may finish after this method
        /// returns.
        /// </summary>
        private static void DeletePendingEnvelope()
        {
            if (IsLikelyWinFormsUiThread())
            {
                ThreadPool.QueueUserWorkItem(delegate { DeletePendingEnvelopeCore(); });
                return;
            }
            DeletePendingEnvelopeCore();
        }

        /// <summary>
        /// Takes Sync, so a delete cannot interleave with a read or write of the pending file.
        /// </summary>
        private static void DeletePendingEnvelopeCore()
        {
            lock (Sync)
            {
                try
                {
                    if (File.Exists(PendingEnvelopePath))
                    {
                        File.Delete(PendingEnvelopePath);
                    }
                }
                catch
                {
                }
            }
        }

        private static string PendingEnvelopePath
        {
            get { return Path.Combine(StateDirectory, PendingEnvelopeFileName); }
        }

        private static string ReplayStatePath
        {
            get { return Path.Combine(StateDirectory, ReplayStateFileName); }
        }

        /// <summary>
        /// Per-install folder under local application data, or under the temp folder if that path
        /// is empty. It is keyed by the first 24 hex characters of the SHA-256 of the lowercased
        /// base directory, so installs in different folders keep separate state.
        /// </summary>
        private static string StateDirectory
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(root))
                {
                    root = Path.GetTempPath();
                }
                string identity = ComputeSha256((AppDomain.CurrentDomain.BaseDirectory ?? string.Empty).ToLowerInvariant()).Substring(0, 24);
                return Path.Combine(root, "RalriTro", "MissionPlanner", "AuthDirectives", identity);
            }
        }

        /// <summary>
        /// DPAPI entropy built from a fixed label plus the lowercased base directory, so a file
        /// protected for one install folder cannot be unprotected from another, even by the same
        /// user.
        /// </summary>
        private static byte[] Entropy
        {
            get
            {
                using (SHA256 sha = SHA256.Create())
                {
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(
                        "RalriTro.AuthDirective.v1|" + (AppDomain.CurrentDomain.BaseDirectory ?? string.Empty).ToLowerInvariant()
                    ));
                }
            }
        }

        /// <summary>
        /// Encrypts for the current user and writes a uniquely named temporary file. It then swaps
        /// that file into place with File.Replace, falling back to delete-and-move if Replace
        /// throws. All exceptions are swallowed, so callers cannot tell whether the write happened.
        /// </summary>
        private static void WriteProtectedText(string path, string value)
        {
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                byte[] cipher = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(value ?? string.Empty),
                    Entropy,
                    DataProtectionScope.CurrentUser
                );
                string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temporaryPath, cipher);
                if (File.Exists(path))
                {
                    try
                    {
                        File.Replace(temporaryPath, path, null);
                    }
                    catch
                    {
                        File.Delete(path);
                        File.Move(temporaryPath, path);
                    }
                }
                else
                {
                    File.Move(temporaryPath, path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing file, a decryption failure (other user, other install folder, damaged bytes)
        /// or any other error returns an empty string.
        /// </summary>
        private static string ReadProtectedText(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return string.Empty;
                }
                byte[] plain = ProtectedData.Unprotect(
                    File.ReadAllBytes(path),
                    Entropy,
                    DataProtectionScope.CurrentUser
                );
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters; StateDirectory uses only the first
        /// 24.
        /// </summary>
        private static string ComputeSha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder builder = new StringBuilder(bytes.Length * 2);
                for (int index = 0; index < bytes.Length; index++)
                {
                    builder.Append(bytes[index].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Logs a rejection as a warning with its trigger and reason; logging failures are ignored,
        /// so recording a rejection never throws.
        /// </summary>
        private static void RecordRejected(string trigger, string reason)
        {
            try
            {
                SaBinaryBlackBoxLog.Record(
                    "AuthDirective",
                    "Rejected",
                    SaBinaryBlackBoxLog.Level.Warn,
                    "trigger",
                    trigger ?? string.Empty,
                    "reason",
                    reason ?? string.Empty
                );
            }
            catch
            {
            }
        }
    }
}
