/*
 * Tracks how many seconds of offline use remain under a license's offline budget and keeps that
 * count across restarts. TryEvaluate makes the decision: an online proof resets the count, a
 * networked computer only clamps it, and the offline path adds whole seconds measured on a process
 * stopwatch rather than the wall clock. The working state is a cached LedgerState guarded by Sync,
 * and it is written to disk from time to time as key=value text. Each write is signed by the
 * device key vault, encrypted with user-scoped DPAPI and swapped in atomically. Reads verify that
 * signature before the state is cached, and a state whose identity or budget does not match the
 * license is rebuilt from scratch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using ZentaTia.Protect;
using ProtectedDataScope = System.Security.Cryptography.DataProtectionScope;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Persistent monotonic offline budget.
    /// Runtime progress is kept in memory between periodic flushes; online proof
    /// and ledger rebuilds force a signed DPAPI user-scoped atomic state flush.
    /// </summary>
    internal static class SaOfflineUsageLedger
    {
        /// <summary>
        /// Stored in every state; IsSameIdentity rejects a stored state with any other version, so
        /// changing this value forces a rebuild.
        /// </summary>
        private const int FormatVersion = 2;
        /// <summary>
        /// Guards every mutable static below; methods whose names end in NoLock assume the caller
        /// already holds it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Monotonic clock started when the type initializes; offline accrual and write throttling
        /// both measure elapsed ticks on it, so changing the system clock does not move them.
        /// </summary>
        private static readonly Stopwatch RuntimeClock = Stopwatch.StartNew();
        /// <summary>
        /// Last accepted state; it is only ever stored and handed out as a clone, so callers can
        /// mutate what they receive without touching the cache.
        /// </summary>
        private static LedgerState _cached;
        private static long _lastPersistTicks;
        /// <summary>
        /// Stopwatch ticks at the last successful write; zero means no successful write yet, which
        /// makes IsRuntimePersistDueNoLock report a write as due.
        /// </summary>
        private static long _lastPersistRuntimeTicks;
        /// <summary>
        /// Stopwatch position of the previous sample; zero means nothing has been sampled yet.
        /// </summary>
        private static long _lastRuntimeSampleTicks;
        /// <summary>
        /// An interval counts toward offline use only when both this flag and the current sample
        /// say offline.
        /// </summary>
        private static bool _lastRuntimeSampleWasOffline;
        /// <summary>
        /// Fraction of a second left after flooring, carried into the next sample; for example, two
        /// offline samples 0.6 s apart each return 0 and then 1, leaving 0.2 carried.
        /// </summary>
        private static double _runtimeOfflineCarrySeconds;

        /// <summary>
        /// Result handed to callers; Consumed and Remaining come from whole-second counts.
        /// </summary>
        internal sealed class Snapshot
        {
            public bool Allowed;
            public bool OnlineVerified;
            public string Reason;
            public string Message;
            public TimeSpan Consumed;
            public TimeSpan Remaining;
            public DateTime EffectiveDeadlineUtc;
            public DateTime LastOnlineVerifiedUtc;
        }

        /// <summary>
        /// Resolves the device id and the local license, accepting an expired license, from the
        /// application base directory, then evaluates as online-verified so the budget restarts;
        /// any exception becomes the reason and a false result.
        /// </summary>
        internal static bool TryBootstrapOnlineFromCurrentLicense(out string reason)
        {
            reason = null;
            try
            {
                var dataDir = AppDomain.CurrentDomain.BaseDirectory;
                string deviceId;
                if (!SaDeviceIdentity.TryGetDeviceB64(dataDir, out deviceId, out reason)) return false;

                SaLicenseVerifier.LicenseInfo info;
                if (!SaLicenseVerifier.TryVerifyLocalLicenseAllowExpiredForOffline(dataDir, deviceId, out info, out reason) || info == null)
                    return false;

                Snapshot ignored;
                return TryEvaluate(info, deviceId, true, out ignored, out reason);
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true when use is allowed; false with a reason when the inputs are missing or the
        /// offline budget is exhausted.
        /// </summary>
        internal static bool TryEvaluate(SaLicenseVerifier.LicenseInfo info, string deviceId, bool onlineVerified, out Snapshot snapshot, out string reason)
        {
            snapshot = new Snapshot();
            reason = null;
            var nowUtc = DateTime.UtcNow;
            // A missing license, non-positive grace hours or a blank device id fails before any
            // ledger state is read or changed.
            if (info == null || info.OfflineGraceHours <= 0 || string.IsNullOrWhiteSpace(deviceId))
            {
                reason = "服务器签名授权缺少离线时长预算";
                snapshot.Reason = "OFFLINE_BUDGET_MISSING";
                snapshot.Message = reason;
                return false;
            }

            int budgetSeconds;
            // For example, 72 hours gives 259200 seconds; more than 596523 hours overflows int and
            // saturates to int.MaxValue.
            try { budgetSeconds = checked(info.OfflineGraceHours * 60 * 60); }
            catch { budgetSeconds = int.MaxValue; }

            if (onlineVerified)
            {
                // A new server-signed online proof starts a fresh budget stream.
                var proof = QuantumRevocationGuard.GetLastServerAllowedProofUtcForSecurity();
                // A missing or future proof time falls back to now, so the deadline cannot be
                // pushed past real time by a future stamp.
                if (proof == DateTime.MinValue || proof > nowUtc) proof = nowUtc;
                var fresh = BuildFreshState(info, deviceId, budgetSeconds, nowUtc, proof);
                lock (Sync)
                {
                    // Clear any runtime stopwatch accrued while locally online; the online proof
                    // explicitly reactivates the full monotonic server-configured budget.
                    SampleRuntimeOfflineSecondsNoLock(false);
                    _runtimeOfflineCarrySeconds = 0d;
                    LedgerState previous;
                    string ignored;
                    bool hasExisting = TryGetStateNoLock(out previous, out ignored)
                        && previous != null && IsSameIdentity(previous, info, deviceId);
                    // The previous key id is kept when the ledger belongs to the same license and
                    // device.
                    if (hasExisting) fresh.KeyId = previous.KeyId;
                    // The fresh state is written at once if it erases recorded consumption, if no
                    // online anchor existed yet, or if 50 s of runtime have passed since the last
                    // write; otherwise repeated online checks only update memory.
                    bool resetsHistory = hasExisting && previous.ConsumedSeconds > 0L;
                    bool firstAnchor = !hasExisting || previous.LastOnlineVerifiedUtcTicks <= 0L;
                    if (resetsHistory || firstAnchor || IsRuntimePersistDueNoLock(50d))
                    {
                        SignAndWriteNoLock(fresh, true);
                    }
                    else
                    {
                        _cached = Clone(fresh);
                    }
                }
                snapshot.Allowed = true;
                snapshot.OnlineVerified = true;
                snapshot.Reason = "ONLINE_AUTHORIZED";
                snapshot.Message = "当前已完成服务器在线授权，离线时长不计时。";
                snapshot.Consumed = TimeSpan.Zero;
                snapshot.Remaining = TimeSpan.FromSeconds(budgetSeconds);
                // Deadline is the proof time plus the continuity window plus the full budget, each
                // addition saturating instead of overflowing.
                var continuity = AddClamped(proof, TimeSpan.FromSeconds(QuantumRevocationGuard.GetSecurityOnlineProofContinuitySeconds()));
                snapshot.EffectiveDeadlineUtc = AddClamped(continuity, snapshot.Remaining);
                snapshot.LastOnlineVerifiedUtc = proof;
                return true;
            }

            // Warm the device key cache before the offline ledger is verified.
            try { string warmedKeyId; SaDeviceKeyVault.CanUseStrictOffline(out warmedKeyId); } catch { }

            lock (Sync)
            {
                LedgerState state;
                string stateReason;
                bool loaded = TryGetStateNoLock(out state, out stateReason) && state != null;
                // A state that cannot be loaded, belongs to another identity or has a different
                // budget is replaced by one with zero consumption and no online anchor, since
                // DateTime.MinValue has zero ticks.
                if (!loaded || !IsSameIdentity(state, info, deviceId) || state.BudgetSeconds != budgetSeconds)
                {
                    SaOfflineAuthBlackBox.Record(loaded ? SaBinaryBlackBoxLog.Level.Warn : SaBinaryBlackBoxLog.Level.Info,
                        loaded ? "OfflineLedger.AuxiliaryStateRebuilt" : "OfflineLedger.StateUnavailableRebuilt", "OfflineUsageLedger",
                        loaded ? "auxiliary_ledger_mismatch" : "auxiliary_ledger_unavailable", "rebuild-offline-ledger",
                        loaded ? "offline ledger identity/budget mismatch; rebuilding from verified license" : stateReason,
                        false, "wasLoaded", loaded, "budgetSec", budgetSeconds);
                    state = BuildFreshState(info, deviceId, budgetSeconds, nowUtc, DateTime.MinValue);
                    _cached = Clone(state);
                    // The cache is set before the write, so the rebuilt state is used in memory
                    // even if the write throws.
                    try { SignAndWriteNoLock(state, true); } catch { _cached = Clone(state); }
                }

                // A newer persisted server-signed proof restarts the offline budget.
                DateTime persistedProof;
                if (SaAuthorizationIntegrityGuard.TryGetPersistedServerAllowedProofForLedger(info, deviceId, out persistedProof))
                {
                    var stateProof = FromTicks(state.LastOnlineVerifiedUtcTicks);
                    if (persistedProof != DateTime.MinValue &&
                        (stateProof == DateTime.MinValue || persistedProof > stateProof))
                    {
                        state.ConsumedSeconds = 0L;
                        state.LastOnlineVerifiedUtcTicks = persistedProof.Ticks;
                        // The checkpoint only moves forward, never back.
                        if (state.LastCheckpointUtcTicks < persistedProof.Ticks) state.LastCheckpointUtcTicks = persistedProof.Ticks;
                    }
                }
                if (QuantumRevocationGuard.IsComputerNetworkAvailableForRuntime())
                {
                    // While the computer is online, stop the offline stopwatch and clamp
                    // persisted consumption to the server-configured cap.
                    SampleRuntimeOfflineSecondsNoLock(false);
                    // For example, a stored 300000 s against a 259200 s budget clamps to 259200
                    // with 0 remaining; this branch still reports the device as allowed.
                    long consumedOnline = Math.Max(0L, Math.Min(budgetSeconds, state.ConsumedSeconds));
                    long remainingOnline = Math.Max(0L, budgetSeconds - consumedOnline);
                    state.ConsumedSeconds = consumedOnline;
                    state.LastCheckpointUtcTicks = nowUtc.Ticks;
                    if (nowUtc.Ticks > state.LastObservedUtcTicks) state.LastObservedUtcTicks = nowUtc.Ticks;
                    // While online, the state is written at most about once per 50 s of runtime;
                    // in between only the cache changes.
                    if (IsRuntimePersistDueNoLock(50d)) SignAndWriteNoLock(state, false);
                    else _cached = Clone(state);

                    snapshot.Allowed = true;
                    snapshot.OnlineVerified = true;
                    snapshot.Reason = "ONLINE_LOCAL_AUTHORIZED";
                    snapshot.Message = "当前电脑已联网，本地授权完整；离线时长不计时。";
                    snapshot.Consumed = TimeSpan.FromSeconds(consumedOnline);
                    snapshot.Remaining = TimeSpan.FromSeconds(remainingOnline);
                    snapshot.EffectiveDeadlineUtc = AddClamped(nowUtc, snapshot.Remaining);
                    snapshot.LastOnlineVerifiedUtc = FromTicks(state.LastOnlineVerifiedUtcTicks);
                    return true;
                }

                // Offline path. runtimeSeconds is a stopwatch delta, not wall-clock time.
                // A manual clock change or frozen filesystem timestamp cannot rewind it.
                var offlineProof = FromTicks(state.LastOnlineVerifiedUtcTicks);
                // Whole seconds of offline runtime since the previous offline sample; the fraction
                // stays in the carry.
                double runtimeSeconds = SampleRuntimeOfflineSecondsNoLock(true);
                long stored = Math.Max(0L, Math.Min(budgetSeconds, state.ConsumedSeconds));
                double storedRemainingRaw = Math.Max(0d, (double)budgetSeconds - (double)stored);
                // Accrual is capped at what is left; for example, with a 3600 s budget, 3590
                // stored and 20 s sampled, only 10 s accrue, so 3600 are consumed and 0 remain.
                double accruedSeconds = Math.Min(Math.Max(0d, runtimeSeconds), storedRemainingRaw);
                long accrued = Math.Max(0L, (long)Math.Floor(accruedSeconds));
                // Consumption never drops below the stored value and never exceeds the budget.
                long consumed = Math.Max(stored, Math.Min(budgetSeconds, stored + accrued));
                state.ConsumedSeconds = consumed;

                var consumedSpan = TimeSpan.FromSeconds(consumed);
                var remainingSpan = TimeSpan.FromSeconds(Math.Max(0L, budgetSeconds - consumed));
                // Wall-clock deadline assuming uninterrupted offline use from now on.
                var wallDeadline = AddClamped(nowUtc, remainingSpan);
                state.LastCheckpointUtcTicks = nowUtc.Ticks;
                if (nowUtc.Ticks > state.LastObservedUtcTicks) state.LastObservedUtcTicks = nowUtc.Ticks;

                snapshot.OnlineVerified = false;
                snapshot.Consumed = consumedSpan;
                snapshot.Remaining = remainingSpan;
                snapshot.EffectiveDeadlineUtc = wallDeadline;
                snapshot.LastOnlineVerifiedUtc = offlineProof;

                // Writes when this call accrued 15 or more seconds or 15 s of runtime passed since
                // the last write; otherwise accrual lives only in the cache until a later write.
                if (accrued >= 15L || IsRuntimePersistDueNoLock(15d))
                {
                    SignAndWriteNoLock(state, false);
                }
                else
                {
                    _cached = Clone(state);
                }

                // The exhausted state is cached or written above before the refusal is returned.
                if (remainingSpan <= TimeSpan.Zero)
                {
                    snapshot.Allowed = false;
                    snapshot.Reason = "OFFLINE_BUDGET_EXHAUSTED";
                    snapshot.Message = "离线使用额度已经用尽，需要联网重新校验授权。";
                    reason = snapshot.Message;
                    return false;
                }

                snapshot.Allowed = true;
                snapshot.Reason = "OFFLINE_BUDGET_OK";
                snapshot.Message = "当前为离线运行，剩余 " + SaOfflineUsagePolicy.FormatCountdown(snapshot.Remaining) + "。";
                return true;
            }
        }
        /// <summary>
        /// Returns whole offline seconds since the previous call, counted only when both calls were
        /// offline; every call moves the sample position, and the very first call returns 0. An
        /// online call returns 0 but leaves the carry, which the online-proof path clears itself.
        /// </summary>
        private static double SampleRuntimeOfflineSecondsNoLock(bool currentlyOffline)
        {
            try
            {
                long now = RuntimeClock.ElapsedTicks;
                long last = _lastRuntimeSampleTicks;
                double delta = 0d;
                if (last > 0L && now >= last && currentlyOffline && _lastRuntimeSampleWasOffline)
                {
                    // ElapsedTicks are in Stopwatch.Frequency units, not TimeSpan ticks, hence the
                    // division.
                    delta = (now - last) / (double)Stopwatch.Frequency;
                }
                _lastRuntimeSampleTicks = now;
                _lastRuntimeSampleWasOffline = currentlyOffline;

                if (!currentlyOffline) return 0d;
                if (delta <= 0d) return 0d;
                double pending = _runtimeOfflineCarrySeconds + delta;
                double whole = Math.Floor(pending);
                _runtimeOfflineCarrySeconds = Math.Max(0d, pending - whole);
                return whole;
            }
            catch
            {
                _lastRuntimeSampleWasOffline = currentlyOffline;
                return 0d;
            }
        }

        /// <summary>
        /// True when no write has succeeded yet, when the stopwatch reads earlier than the last
        /// write, or when at least minimumSeconds, floored at 1, have passed since the last
        /// successful write.
        /// </summary>
        private static bool IsRuntimePersistDueNoLock(double minimumSeconds)
        {
            try
            {
                long now = RuntimeClock.ElapsedTicks;
                long last = _lastPersistRuntimeTicks;
                if (last <= 0L || now < last) return true;
                return (now - last) / (double)Stopwatch.Frequency >= Math.Max(1d, minimumSeconds);
            }
            catch { return true; }
        }

        /// <summary>
        /// Passing DateTime.MinValue as trustedOnlineUtc stores zero ticks, which the rest of the
        /// class treats as no online anchor.
        /// </summary>
        private static LedgerState BuildFreshState(SaLicenseVerifier.LicenseInfo info, string deviceId, int budgetSeconds, DateTime nowUtc, DateTime trustedOnlineUtc)
        {
            return new LedgerState
            {
                Version = FormatVersion,
                KeyId = SaDeviceKeyVault.GetExistingKeyIdHexOrEmpty(),
                DeviceId = deviceId ?? string.Empty,
                AccountUid = info != null ? (info.Uid ?? string.Empty) : string.Empty,
                LicenseLid = info != null ? (info.Lid ?? string.Empty) : string.Empty,
                AuthorizationGeneration = info != null ? Math.Max(0L, info.AuthorizationGeneration) : 0L,
                BudgetSeconds = budgetSeconds,
                ConsumedSeconds = 0L,
                LastCheckpointUtcTicks = nowUtc.Ticks,
                LastObservedUtcTicks = nowUtc.Ticks,
                LastOnlineVerifiedUtcTicks = trustedOnlineUtc.Ticks
            };
        }

        /// <summary>
        /// Compares version, device id in fixed time, uid ignoring case and lid exactly. The
        /// generation check fails only when both generations are set and the license's is older, so
        /// a newer generation keeps the ledger.
        /// </summary>
        private static bool IsSameIdentity(LedgerState state, SaLicenseVerifier.LicenseInfo info, string deviceId)
        {
            if (state == null || info == null) return false;
            if (state.Version != FormatVersion) return false;
            if (!FixedEquals(state.DeviceId, deviceId)) return false;
            if (!string.Equals(state.AccountUid ?? string.Empty, info.Uid ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(state.LicenseLid ?? string.Empty, info.Lid ?? string.Empty, StringComparison.Ordinal)) return false;
            if (state.AuthorizationGeneration > 0L && info.AuthorizationGeneration > 0L &&
                info.AuthorizationGeneration < state.AuthorizationGeneration) return false;
            return true;
        }

        /// <summary>
        /// Serves a clone of the cache when present; the file is read only when nothing is cached.
        /// </summary>
        private static bool TryGetStateNoLock(out LedgerState state, out string reason)
        {
            if (_cached != null)
            {
                state = Clone(_cached);
                reason = null;
                return true;
            }
            return TryReadStateNoLock(out state, out reason);
        }

        /// <summary>
        /// Decrypts, parses and base64-decodes the stored fields, then verifies the signature over
        /// the canonical string rebuilt from them; only a verified state is cached. Missing numeric
        /// fields parse as 0 and undecodable strings as empty.
        /// </summary>
        private static bool TryReadStateNoLock(out LedgerState state, out string reason)
        {
            state = null;
            reason = null;
            try
            {
                if (!File.Exists(StatePath))
                {
                    reason = "offline ledger missing";
                    SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Info,
                        "OfflineLedger.StateMissing", "OfflineUsageLedger",
                        "auxiliary_state_missing", "read-offline-ledger", reason, false);
                    return false;
                }
                byte[] encrypted = File.ReadAllBytes(StatePath);
                byte[] plain = null;
                try
                {
                    // The entropy depends on the current key id, so a file written under another
                    // key id fails to decrypt, lands in the outer catch and leads to a rebuild.
                    plain = ProtectedData.Unprotect(encrypted, StateEntropy, ProtectedDataScope.CurrentUser);
                    var map = ParseLines(System.Text.Encoding.UTF8.GetString(plain));
                    state = new LedgerState
                    {
                        Version = ParseInt(Get(map, "version")),
                        KeyId = UB64(Get(map, "keyid")),
                        DeviceId = UB64(Get(map, "device")),
                        AccountUid = UB64(Get(map, "uid")),
                        LicenseLid = UB64(Get(map, "lid")),
                        AuthorizationGeneration = ParseLong(Get(map, "authgen")),
                        BudgetSeconds = ParseInt(Get(map, "budget")),
                        ConsumedSeconds = ParseLong(Get(map, "consumed")),
                        LastCheckpointUtcTicks = ParseLong(Get(map, "checkpoint")),
                        LastObservedUtcTicks = ParseLong(Get(map, "observed")),
                        LastOnlineVerifiedUtcTicks = ParseLong(Get(map, "online")),
                        SignatureB64 = UB64(Get(map, "sig"))
                    };

                    byte[] sig;
                    try { sig = Convert.FromBase64String(state.SignatureB64 ?? string.Empty); }
                    catch (Exception sigEx)
                    {
                        reason = "offline ledger signature invalid";
                        SaOfflineAuthBlackBox.RecordException(SaBinaryBlackBoxLog.Level.Warn,
                            "OfflineLedger.SignatureEncodingInvalid", "OfflineUsageLedger",
                            "auxiliary_signature_corrupt", "decode-ledger-signature", reason, sigEx, false);
                        state = null;
                        return false;
                    }
                    // The canonical string leaves out the signature, so it matches exactly what
                    // was signed at write time.
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(BuildCanonical(state));
                    try
                    {
                        string signFailure;
                        if (!SaDeviceKeyVault.TryVerifySignature(data, sig, out signFailure))
                        {
                            reason = "offline ledger device signature failed: " + signFailure;
                            SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Warn,
                                "OfflineLedger.SignatureVerifyFailed", "OfflineUsageLedger",
                                "auxiliary_signature_or_provider_failure", "verify-ledger-signature", reason, false);
                            state = null;
                            return false;
                        }
                    }
                    finally
                    {
                        // Signature and signed bytes are zeroed whether verification passes or
                        // fails.
                        Array.Clear(sig, 0, sig.Length);
                        Array.Clear(data, 0, data.Length);
                    }
                    _cached = Clone(state);
                    return true;
                }
                finally
                {
                    Array.Clear(encrypted, 0, encrypted.Length);
                    if (plain != null) Array.Clear(plain, 0, plain.Length);
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                SaOfflineAuthBlackBox.RecordException(SaBinaryBlackBoxLog.Level.Warn,
                    "OfflineLedger.StateReadException", "OfflineUsageLedger",
                    "transient_dpapi_or_filesystem", "read-offline-ledger", reason, ex, false);
                state = null;
                return false;
            }
        }

        /// <summary>
        /// The cache is updated before signing, so in-memory state moves forward even when signing
        /// or writing fails. The persist timestamps change only after a successful write, so a
        /// failed write stays due and is tried again on the next call that checks.
        /// </summary>
        private static void SignAndWriteNoLock(LedgerState state, bool force)
        {
            // Caller owns Sync. If signing or persistence fails transiently, authorization
            // continues from the in-process state; durable persistence is retried at the
            // next persist edge.
            if (state == null) return;
            _cached = Clone(state);
            byte[] clear = System.Text.Encoding.UTF8.GetBytes(BuildCanonical(state));
            byte[] sig = null;
            try
            {
                string signFailure;
                if (!SaDeviceKeyVault.TrySign(clear, out sig, out signFailure) || sig == null || sig.Length == 0)
                {
                    SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Warn,
                        "OfflineLedger.SignTransient", "OfflineUsageLedger",
                        "transient_cng_or_tpm", "sign-offline-ledger", signFailure, false);
                    return;
                }
                // The signature is stored on the caller's state object, so the caller sees it too.
                state.SignatureB64 = Convert.ToBase64String(sig);
                // One key=value per line, strings as base64 of UTF-8 and numbers in decimal; the
                // keys must match those read in TryReadStateNoLock.
                string text = "version=" + state.Version.ToString() + "\nkeyid=" + B64(state.KeyId) + "\ndevice=" + B64(state.DeviceId)
                    + "\nuid=" + B64(state.AccountUid) + "\nlid=" + B64(state.LicenseLid)
                    + "\nauthgen=" + state.AuthorizationGeneration.ToString() + "\nbudget=" + state.BudgetSeconds.ToString()
                    + "\nconsumed=" + state.ConsumedSeconds.ToString() + "\ncheckpoint=" + state.LastCheckpointUtcTicks.ToString()
                    + "\nobserved=" + state.LastObservedUtcTicks.ToString() + "\nonline=" + state.LastOnlineVerifiedUtcTicks.ToString()
                    + "\nsig=" + B64(state.SignatureB64) + "\n";
                byte[] clearText = System.Text.Encoding.UTF8.GetBytes(text);
                byte[] encrypted = null;
                try
                {
                    encrypted = ProtectedData.Protect(clearText, StateEntropy, ProtectedDataScope.CurrentUser);
                    AtomicWrite(StatePath, encrypted);
                    _lastPersistTicks = DateTime.UtcNow.Ticks;
                    try { _lastPersistRuntimeTicks = RuntimeClock.ElapsedTicks; } catch { _lastPersistRuntimeTicks = 0L; }
                    _cached = Clone(state);
                }
                catch (Exception persistEx)
                {
                    SaOfflineAuthBlackBox.RecordException(SaBinaryBlackBoxLog.Level.Warn,
                        "OfflineLedger.PersistTransient", "OfflineUsageLedger",
                        "transient_dpapi_or_filesystem", "persist-offline-ledger", persistEx.Message, persistEx, false);
                    // In-memory state remains monotonic if persistence is temporarily unavailable.
                    _cached = Clone(state);
                }
                finally
                {
                    Array.Clear(clearText, 0, clearText.Length);
                    if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                }
            }
            catch (Exception ex)
            {
                SaOfflineAuthBlackBox.RecordException(SaBinaryBlackBoxLog.Level.Warn,
                    "OfflineLedger.SignOrPersistTransient", "OfflineUsageLedger",
                    "transient_cng_dpapi_or_filesystem", "sign-or-persist-offline-ledger", ex.Message, ex, false);
                // Keep the in-memory state for this process.
                _cached = Clone(state);
            }
            finally
            {
                Array.Clear(clear, 0, clear.Length);
                if (sig != null) Array.Clear(sig, 0, sig.Length);
            }
        }

        /// <summary>
        /// Field order and formatting must stay identical between writing and reading, or every
        /// stored file fails verification; uid is lowercased to match the case-insensitive identity
        /// check.
        /// </summary>
        private static string BuildCanonical(LedgerState s)
        {
            return "v=" + s.Version.ToString() + "|key=" + (s.KeyId ?? string.Empty)
                + "|device=" + (s.DeviceId ?? string.Empty) + "|uid=" + (s.AccountUid ?? string.Empty).ToLowerInvariant()
                + "|lid=" + (s.LicenseLid ?? string.Empty) + "|authgen=" + s.AuthorizationGeneration.ToString()
                + "|budget=" + s.BudgetSeconds.ToString() + "|consumed=" + s.ConsumedSeconds.ToString()
                + "|checkpoint=" + s.LastCheckpointUtcTicks.ToString() + "|observed=" + s.LastObservedUtcTicks.ToString()
                + "|online=" + s.LastOnlineVerifiedUtcTicks.ToString();
        }

        /// <summary>
        /// Per-user local application data, matching the current-user DPAPI scope.
        /// </summary>
        private static string StatePath
        {
            get
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "RalriTro", "MissionPlanner", "SecurityV2", "offline-ledger.bin");
            }
        }

        /// <summary>
        /// SHA-256 of a fixed prefix plus the current key id, so decryption needs both the same
        /// Windows user and the same device key id.
        /// </summary>
        private static byte[] StateEntropy
        {
            get
            {
                var keyId = SaDeviceKeyVault.GetExistingKeyIdHexOrEmpty();
                using (var sha = SHA256.Create())
                    return sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("RalriTro.OfflineLedger.v2|" + keyId));
            }
        }

        /// <summary>
        /// Zero or negative ticks, or ticks out of DateTime range, map to DateTime.MinValue.
        /// </summary>
        private static DateTime FromTicks(long ticks)
        {
            try { return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue; }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Saturates to DateTime.MaxValue marked UTC instead of throwing on overflow.
        /// </summary>
        private static DateTime AddClamped(DateTime value, TimeSpan delta)
        {
            try { return value.Add(delta); }
            catch { return DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc); }
        }

        /// <summary>
        /// Field-by-field copy; the strings are immutable, so the copy is independent of the
        /// source.
        /// </summary>
        private static LedgerState Clone(LedgerState s)
        {
            if (s == null) return null;
            return new LedgerState
            {
                Version = s.Version, KeyId = s.KeyId, DeviceId = s.DeviceId, AccountUid = s.AccountUid,
                LicenseLid = s.LicenseLid, AuthorizationGeneration = s.AuthorizationGeneration,
                BudgetSeconds = s.BudgetSeconds, ConsumedSeconds = s.ConsumedSeconds,
                LastCheckpointUtcTicks = s.LastCheckpointUtcTicks, LastObservedUtcTicks = s.LastObservedUtcTicks,
                LastOnlineVerifiedUtcTicks = s.LastOnlineVerifiedUtcTicks, SignatureB64 = s.SignatureB64
            };
        }

        private sealed class LedgerState
        {
            public int Version;
            public string KeyId;
            public string DeviceId;
            public string AccountUid;
            public string LicenseLid;
            public long AuthorizationGeneration;
            public int BudgetSeconds;
            public long ConsumedSeconds;
            public long LastCheckpointUtcTicks;
            public long LastObservedUtcTicks;
            public long LastOnlineVerifiedUtcTicks;
            public string SignatureB64;
        }

        /// <summary>
        /// Splits each line at its first '='; lines without a key before '=' are skipped, keys
        /// ignore case, values are trimmed, and a later duplicate key overwrites an earlier one.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> ParseLines(string text)
        {
            var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in (text ?? string.Empty).Split('\n'))
            {
                int idx = line.IndexOf('=');
                if (idx > 0) map[line.Substring(0, idx)] = line.Substring(idx + 1).Trim();
            }
            return map;
        }

        private static string Get(System.Collections.Generic.Dictionary<string, string> map, string key)
        { string v; return map != null && map.TryGetValue(key, out v) ? v : string.Empty; }
        private static string B64(string value)
        { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty)); }
        /// <summary>
        /// Invalid base64 decodes to an empty string rather than throwing.
        /// </summary>
        private static string UB64(string value)
        { try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty)); } catch { return string.Empty; } }
        private static int ParseInt(string value) { int n; return int.TryParse(value, out n) ? n : 0; }
        private static long ParseLong(string value) { long n; return long.TryParse(value, out n) ? n : 0L; }

        /// <summary>
        /// Equal-length inputs are compared over every byte with no early exit; different byte
        /// lengths return false at once.
        /// </summary>
        private static bool FixedEquals(string a, string b)
        {
            var x = System.Text.Encoding.UTF8.GetBytes(a ?? string.Empty);
            var y = System.Text.Encoding.UTF8.GetBytes(b ?? string.Empty);
            try
            {
                if (x.Length != y.Length) return false;
                int diff = 0;
                for (int i = 0; i < x.Length; i++) diff |= x[i] ^ y[i];
                return diff == 0;
            }
            finally { Array.Clear(x, 0, x.Length); Array.Clear(y, 0, y.Length); }
        }

        /// <summary>
        /// Writes to a uniquely named temp file, then replaces or moves it into place. It makes up
        /// to 5 attempts with waits of 25 to 125 ms after each failure, always deletes a leftover
        /// temp file, and after the fifth failure throws with the last error as the inner
        /// exception.
        /// </summary>
        private static void AtomicWrite(string path, byte[] bytes)
        {
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            Exception last = null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temp, bytes ?? new byte[0]);
                    if (File.Exists(path))
                    {
                        try { File.Replace(temp, path, null); return; }
                        catch (Exception ex) { last = ex; if (!File.Exists(path)) { File.Move(temp, path); return; } }
                    }
                    else { File.Move(temp, path); return; }
                }
                catch (Exception ex) { last = ex; }
                finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
                System.Threading.Thread.Sleep(25 * (attempt + 1));
            }
            throw new IOException("无法原子更新授权安全状态。", last);
        }
    }
}
