/*
 * Produces a stable 32-byte device identity, returned as base64, by asking a native library
 * through an isolated probe broker for a TPM-backed or fallback binding. On recognized virtual
 * machines it can instead derive an HMAC over MachineGuid and BIOS anchors, keyed with a
 * DPAPI-protected local secret. Outcomes are cached in static fields under Sync, and a failure is
 * reused for two seconds before another probe may run. Probes are serialized by NativeProbeSync
 * and never run on a WinForms UI thread, which gets only a warm identity and queues a background
 * warmup. A previously trusted identity, kept in two DPAPI files that repair each other, is
 * compared with each new result so the identity does not silently switch.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using RotateWaypointsPlugin1;

namespace ZentaTia.Protect
{
    internal static class SaDeviceIdentity
    {
        /// <summary>
        /// Library name the DllImport below binds to; SA_AntiDebugScore is resolved from it at its
        /// first call.
        /// </summary>
        private const string NativeDll = "QuantumZentaTia.Native.dll";
        /// <summary>
        /// Guards the four cache fields below; Cache writes them from probe and warmup threads
        /// while lookups read them.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Serializes isolated probes so only one runs at a time; it is always taken before Sync,
        /// never inside it.
        /// </summary>
        private static readonly object NativeProbeSync = new object();
        /// <summary>
        /// Window during which a cached failure is handed back without starting a new probe.
        /// </summary>
        private static readonly TimeSpan FailureRetryDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Process-wide outcome cache: _cachedTried marks that an outcome exists, the device or the
        /// reason holds it, and _lastFailureUtcTicks is zero after a success.
        /// </summary>
        private static bool _cachedTried;
        private static string _cachedDeviceB64;
        private static string _cachedReason;
        private static long _lastFailureUtcTicks;
        /// <summary>
        /// 0 when no warmup is queued or running, 1 otherwise; changed only through Interlocked.
        /// </summary>
        private static int _warmupQueued;
        /// <summary>
        /// Provenance bits in nativeFlags: TPM-backed, fallback, virtualized guest and
        /// local-secret-backed; a usable result needs the TPM or the fallback bit.
        /// </summary>
        private const uint NativeFlagTpm = 1u;
        private const uint NativeFlagFallback = 2u;
        private const uint NativeFlagVirtualized = 4u;
        private const uint NativeFlagLocalSecret = 8u;
        // QUANTUMCORE_TPM_FAIL(20): the TPM key is unavailable, but a fallback
        // identity may still be obtainable.
        private const int NativeRcTpmFail = 20;
        /// <summary>
        /// First field of every continuity record; a decrypted record with any other first field is
        /// rejected.
        /// </summary>
        private const string TrustedContinuityMagic = "CF_DEVICE_TRUST_V1";
        private const string TrustedContinuityFileName = "trusted-device-v1.bin";
        /// <summary>
        /// Holds the DPAPI-protected 32-byte secret that keys the VM software binding.
        /// </summary>
        private const string VmFallbackSecretFileName = "vm-device-secret-v1.bin";
        /// <summary>
        /// Serializes reads, merges and writes of the two continuity files within this process.
        /// </summary>
        private static readonly object TrustedContinuitySync = new object();

        /// <summary>
        /// Native anti-debug score; TryGetDeviceB64Core refuses to probe when it is 90 or more.
        /// </summary>
        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SA_AntiDebugScore();

        internal static string GetDeviceB64OrEmpty(string baseDir)
        {
            string device, reason;
            // The reason is discarded and failure becomes an empty string; callers that need the
            // reason use TryGetDeviceB64.
            return TryGetDeviceB64(baseDir, out device, out reason) ? device : string.Empty;
        }

        /// <summary>
        /// Hook/probe path: same identity lookup without black-box diagnostics.
        /// </summary>
        internal static string GetDeviceB64OrEmptySilent(string baseDir)
        {
            string device, reason;
            // Shares the cache with the diagnostic path, so a success here also satisfies later
            // TryGetDeviceB64 calls without a probe.
            return TryGetDeviceB64Core(baseDir, false, out device, out reason) ? device : string.Empty;
        }

        /// <summary>
        /// UI-thread action path: only use warm/cached identity. No TPM/native probe is allowed.
        /// </summary>
        internal static bool TryGetCachedOrTrustedDeviceB64(out string deviceB64)
        {
            deviceB64 = null;

            // The in-memory cache is read under Sync because Cache writes these fields from probe
            // and warmup threads.
            lock (Sync)
            {
                if (!string.IsNullOrWhiteSpace(_cachedDeviceB64))
                {
                    deviceB64 = _cachedDeviceB64;
                    return true;
                }
            }

            try
            {
                string pinned;
                // Second source: the identity the integrity guard has persisted; any exception
                // there is swallowed and the lookup moves on.
                if (SaAuthorizationIntegrityGuard.TryGetPersistedTrustedDevice(out pinned) && !string.IsNullOrWhiteSpace(pinned))
                {
                    deviceB64 = pinned;
                    return true;
                }
            }
            catch { }

            // UI-thread-safe equivalent of TryGetDeviceB64's ProgramData continuity read.
            // Must not call RegistryKey.ValueCount or any TPM/native probe on the UI thread.
            if (IsLikelyWinFormsUiThread())
            {
                // Queuing is gated, so repeated clicks do not stack probes; the caller gets false
                // now and can succeed once the warmup has filled the cache.
                BeginBackgroundWarmup(AppDomain.CurrentDomain.BaseDirectory);
                return false;
            }

            try
            {
                string trusted;
                // Off the UI thread the DPAPI continuity files are read; this may also rewrite a
                // missing or stale copy, as TryReadTrustedDeviceContinuity does.
                if (TryReadTrustedDeviceContinuity(out trusted) && !string.IsNullOrWhiteSpace(trusted))
                {
                    deviceB64 = trusted;
                    return true;
                }
            }
            catch { }

            return false;
        }

        internal static void BeginBackgroundWarmup(string baseDir)
        {
            // Only the caller that flips the gate from 0 to 1 queues work; the finally drops it
            // back to 0 whether the probe succeeded or threw, so a later warmup can run.
            if (Interlocked.CompareExchange(ref _warmupQueued, 1, 0) != 0)
                return;
            ThreadPool.QueueUserWorkItem(delegate(object unused)
            {
                try
                {
                    string d, r;
                    // The return value is ignored because TryGetDeviceB64Core records success or
                    // failure through Cache, which later lookups read; diagnostics stay off so
                    // background refreshes do not write to the black-box log.
                    TryGetDeviceB64Core(baseDir, false, out d, out r);
                }
                catch { }
                finally
                {
                    Interlocked.Exchange(ref _warmupQueued, 0);
                }
            });
        }

        /// <summary>
        /// License validation/login path.
        ///
        /// 1.0.11 final policy:
        /// - TPM can prove hardware binding on machines that support it.
        /// - DPAPI software identity is the approved Mission Planner fallback for
        ///   recognized virtual machines where the TPM key is unavailable.
        /// - Do not degrade to the legacy WMI/bootstrap identity after native identity fails.
        /// </summary>
        internal static bool TryGetDeviceB64(string baseDir, out string deviceB64, out string reason)
        {
            // Diagnostics on: the Begin, success, fallback and failure events of this lookup are
            // recorded in the black-box log.
            return TryGetDeviceB64Core(baseDir, true, out deviceB64, out reason);
        }

        internal static bool TryGetDeviceB64Silent(string baseDir, out string deviceB64, out string reason)
        {
            return TryGetDeviceB64Core(baseDir, false, out deviceB64, out reason);
        }

        private static bool TryGetDeviceB64Core(string baseDir, bool emitDiagnostics, out string deviceB64, out string reason)
        {
            lock (Sync)
            {
                // UI and authorization hooks must normally use the stable cached identity.
                // Retry only after the short explicit failure window has elapsed.
                if (_cachedTried && !string.IsNullOrWhiteSpace(_cachedDeviceB64))
                {
                    deviceB64 = _cachedDeviceB64;
                    reason = _cachedReason;
                    return true;
                }

                // A cached failure younger than FailureRetryDelay is returned as is. Example: with
                // a failure at tick T and the 2 s window, a call at T+1 s gets the cached reason,
                // while a call at T+3 s resets _cachedTried and probes again. A negative age, as
                // after the clock moves back, also resets and retries.
                if (_cachedTried && string.IsNullOrWhiteSpace(_cachedDeviceB64) && _lastFailureUtcTicks > 0)
                {
                    var age = DateTime.UtcNow.Ticks - _lastFailureUtcTicks;
                    if (age >= 0)
                    {
                        var retryDelayTicks = FailureRetryDelay.Ticks;
                        if (age < retryDelayTicks)
                        {
                            deviceB64 = null;
                            reason = _cachedReason;
                            return false;
                        }
                    }
                    _cachedTried = false;
                }
            }

            deviceB64 = null;
            reason = null;

            // baseDir feeds the warmup, the Begin diagnostic and the legacy managed identity used
            // in the continuity comparison below.
            if (string.IsNullOrWhiteSpace(baseDir))
                baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Button clicks run on the Mission Planner UI thread. Never block that
            // thread in TPM/P-Invoke: reuse only a warm identity here and refresh in
            // the background. A probe already in flight may still initialize it.
            if (IsLikelyWinFormsUiThread())
            {
                string warmIdentity;
                // On the UI thread TryGetCachedOrTrustedDeviceB64 reads only the memory cache and
                // the guard's persisted identity, queuing a warmup itself before returning false;
                // the warmup call below then finds the gate already held.
                if (TryGetCachedOrTrustedDeviceB64(out warmIdentity) && !string.IsNullOrWhiteSpace(warmIdentity))
                {
                    deviceB64 = warmIdentity;
                    reason = null;
                    // A background refresh is queued even when a warm identity was found, so the
                    // cache is filled for later calls.
                    BeginBackgroundWarmup(baseDir);
                    return true;
                }
                BeginBackgroundWarmup(baseDir);
                deviceB64 = null;
                // No Cache call on this path, so a UI-thread refusal does not start the two-second
                // failure window for other callers.
                reason = "TEMP_UNAVAILABLE：设备身份正在后台安全探测，界面线程不会等待 TPM。请稍后重试。";
                return false;
            }

            // Keep background login/validation diagnostics bounded. Red/green telemetry
            // hooks use emitDiagnostics=false and must not spam the black box.
            if (emitDiagnostics)
                SaBinaryBlackBoxLog.Record("AuthDevice", "DeviceIdentityV3.Begin",
                    SaBinaryBlackBoxLog.Level.Info,
                    new object[]{ "baseDir", baseDir });

            try
            {
                string nativePath, nativeReason;
                // The native library must be loadable before anything else; the loader's reason,
                // if any, becomes the failure reason and no probe runs.
                if (!SaEmbeddedNativeLoader.TryEnsureLoaded(out nativePath, out nativeReason))
                {
                    reason = nativeReason ?? "TEMP_UNAVAILABLE：安装器部署的 ZentaTia 暂时不可用。保留现有授权状态，请使用官方安装器修复。";
                }
                else
                {
                    GC.KeepAlive(nativePath);
                    // Resolve the existing continuity identity before the native call.
                    // TPM private keys can become temporarily unreadable after OS host
                    // changes, driver refreshes, account/profile transitions, or
                    // service session changes. In every such case the native fallback
                    // path must regenerate the exact same software binding instead of
                    // allowing identity bifurcation.
                    string continuityDeviceB64 = null;
                    try
                    {
                        // Prior identity candidates, in order: the guard's persisted trusted
                        // device, then the DPAPI continuity files. A throw or a blank result from
                        // either counts as no prior identity.
                        SaAuthorizationIntegrityGuard.TryGetPersistedTrustedDevice(out continuityDeviceB64);
                    }
                    catch { continuityDeviceB64 = null; }
                    if (string.IsNullOrWhiteSpace(continuityDeviceB64))
                    {
                        try { TryReadTrustedDeviceContinuity(out continuityDeviceB64); }
                        catch { continuityDeviceB64 = null; }
                    }

                    // A continuity identity equal to the legacy managed identity
                    // may be replaced by the native binding without a mismatch check.
                    bool continuityWasFallback = false;
                    if (!string.IsNullOrWhiteSpace(continuityDeviceB64))
                    {
                        try
                        {
                            string legacyDeviceB64, legacyReason;
                            // True only when the prior identity equals the legacy MachineGuid or
                            // persisted-file identity for this baseDir; such an identity may be
                            // replaced by the native result without the mismatch refusal further
                            // down.
                            continuityWasFallback = TryGetManagedStableDeviceB64(baseDir, out legacyDeviceB64, out legacyReason)
                                && !string.IsNullOrWhiteSpace(legacyDeviceB64)
                                && string.Equals(legacyDeviceB64, continuityDeviceB64, StringComparison.Ordinal);
                        }
                        catch { continuityWasFallback = false; }
                    }
                    // Working buffer for the final 32-byte identity; it is zeroed before each
                    // probe and in the finally below so the bytes do not linger.
                    byte[] managedStableBytes = new byte[32];
                    try
                    {
                        // The UnauthorizedAccessException thrown here is not one of the exceptions
                        // caught just below, so the outer catch turns its message into the
                        // TEMP_UNAVAILABLE reason and the failure is cached.
                        if (SA_AntiDebugScore() >= 90)
                        {
                            reason = "检测到调试器附加到授权进程。Release 授权已安全拒绝。";
                            throw new UnauthorizedAccessException(reason);
                        }
                        // rc == NO_DEVICE can carry a valid fallback identity even when the
                        // TPM key itself cannot be opened. Keep the sentinel distinct from
                        // status 0 until a fallback has actually succeeded.
                        var rc = int.MinValue;

                        // Lock order is NativeProbeSync then Sync, the same order Cache follows
                        // when called inside this block, so the two locks are never taken in
                        // opposite orders.
                        lock (NativeProbeSync)
                        {
                            lock (Sync)
                            {
                                // Re-check after waiting: a caller queued behind another probe
                                // returns the identity that probe cached instead of launching a
                                // second process.
                                if (_cachedTried && !string.IsNullOrWhiteSpace(_cachedDeviceB64))
                                {
                                    deviceB64 = _cachedDeviceB64;
                                    reason = _cachedReason;
                                    return true;
                                }
                            }

                            Array.Clear(managedStableBytes, 0, managedStableBytes.Length);
                            // Hard isolation: the native C++ runtime does not execute in
                            // Mission Planner's threads, heap, console or CRT state. A
                            // boot-time TPM/provider stall is terminated by the isolated
                            // worker process and cannot leave IWebBrowser2/MavlinkUtil in
                            // a partially-initialized state.
                            byte[] sharedManagedBytes = null;
                            // managedFlags carries the native status code: 0 is success, and
                            // NativeRcTpmFail (20) triggers the retry and the VM branch.
                            uint nativeFlags = 0; int managedFlags = int.MinValue;
                            bool nativeTimedOut = false;
                            string nativeProbeReason = null;
                            bool probeAvailable = false;
                            // A TPM failure gets one more isolated attempt after a short pause.
                            for (int nativeRetry = 0; nativeRetry < 2; nativeRetry++)
                            {
                                // Bytes left over from the previous attempt are zeroed and dropped
                                // before probing again.
                                if (sharedManagedBytes != null)
                                {
                                    Array.Clear(sharedManagedBytes, 0, sharedManagedBytes.Length);
                                    sharedManagedBytes = null;
                                }
                                nativeFlags = 0;
                                managedFlags = int.MinValue;
                                nativeTimedOut = false;
                                nativeProbeReason = null;
                                probeAvailable = SaDeviceProbeBroker.TryProbeDeviceBinding(
                                    nativePath, SaEmbeddedNativeLoader.ResourceHash,
                                    out sharedManagedBytes, out nativeFlags,
                                    out managedFlags, out nativeTimedOut,
                                    out nativeProbeReason);
                                // The loop stops after the first attempt unless the probe ran, did
                                // not time out and reported TPM failure; the second attempt always
                                // ends it, so at most two probes run with a 180 ms pause between
                                // them.
                                if (!probeAvailable || nativeTimedOut
                                    || managedFlags != NativeRcTpmFail
                                    || nativeRetry > 0)
                                {
                                    break;
                                }
                                Thread.Sleep(180);
                            }

                            // Only a TPM failure on a BIOS that matches a hypervisor marker enters
                            // VM recovery; on a physical machine the status 20 falls through to
                            // the rc failure reason below.
                            if (probeAvailable && !nativeTimedOut && managedFlags == NativeRcTpmFail
                                && IsVirtualMachineLikely())
                            {
                                // Attestation key lookup can fail while the local hardware
                                // fallback is available. Do not immediately create a brand
                                // new VM secret. First recover an already valid existing
                                // fallback identity in an isolated process; this allows a
                                // restored original Windows 11 VM boot surface to reuse its
                                // original cryptographic identity instead of bifurcating
                                // under a transient TPM/NCrypt failure.
                                byte[] existingFallbackBytes = null;
                                uint existingFallbackFlags = 0;
                                int existingFallbackRc = int.MinValue;
                                bool existingFallbackTimedOut = false;
                                string existingFallbackReason = null;
                                // Tries to rebuild an already persisted native fallback binding;
                                // it is accepted only with status 0, exactly 32 bytes and the
                                // fallback flag set.
                                bool existingFallbackAvailable = SaDeviceProbeBroker.TryProbeExistingFallbackBinding(
                                    nativePath, SaEmbeddedNativeLoader.ResourceHash,
                                    out existingFallbackBytes, out existingFallbackFlags,
                                    out existingFallbackRc, out existingFallbackTimedOut,
                                    out existingFallbackReason);
                                if (existingFallbackAvailable
                                    && !existingFallbackTimedOut
                                    && existingFallbackRc == 0
                                    && existingFallbackBytes != null
                                    && existingFallbackBytes.Length == 32
                                    && (existingFallbackFlags & NativeFlagFallback) != 0)
                                {
                                    if (sharedManagedBytes != null)
                                        Array.Clear(sharedManagedBytes, 0, sharedManagedBytes.Length);
                                    sharedManagedBytes = existingFallbackBytes;
                                    existingFallbackBytes = null;
                                    // The virtualized bit is added to the recovered flags, and
                                    // managedFlags is forced to 0 so the success branch below
                                    // takes these bytes.
                                    nativeFlags = existingFallbackFlags | NativeFlagVirtualized;
                                    managedFlags = 0;
                                }
                                else
                                {
                                    if (existingFallbackBytes != null)
                                        Array.Clear(existingFallbackBytes, 0, existingFallbackBytes.Length);
                                    byte[] vmSoftwareBytes;
                                    string vmReason;
                                    // Reached only when no existing native fallback is recovered;
                                    // the managed HMAC binding reuses the DPAPI secret file if
                                    // present and creates one otherwise.
                                    if (TryGetOrCreateVmSoftwareBinding(out vmSoftwareBytes, out vmReason))
                                    {
                                        if (sharedManagedBytes != null)
                                            Array.Clear(sharedManagedBytes, 0, sharedManagedBytes.Length);
                                        sharedManagedBytes = vmSoftwareBytes;
                                        // FALLBACK|LOCALSECRET marks a managed local-secret
                                        // fallback, while VIRTUALIZED tells license v3 not
                                        // to reject the validly present fallback.
                                        nativeFlags = NativeFlagFallback | NativeFlagVirtualized
                                                      | NativeFlagLocalSecret;
                                        // The flags here are 2|4|8 = 14; with the TPM bit clear,
                                        // the success branch reports a fingerprint provider with
                                        // fallbackLocalSecret true.
                                        managedFlags = 0;
                                        nativeProbeReason = null;
                                        if (emitDiagnostics)
                                            SaBinaryBlackBoxLog.Record("AuthDevice", "DeviceIdentityV3.VmSoftwareFallback",
                                                SaBinaryBlackBoxLog.Level.Warn,
                                                new object[]{
                                                    "nativeRc", NativeRcTpmFail,
                                                    "existingNativeFallbackRecovered", false,
                                                    "virtualized", true,
                                                    "localSecret", true
                                                });
                                    }
                                    else
                                    {
                                        // The VM binding's reason is preferred over the native
                                        // fallback probe's, so the reported cause is the last step
                                        // tried.
                                        nativeProbeReason = string.IsNullOrWhiteSpace(vmReason)
                                            ? existingFallbackReason
                                            : vmReason;
                                    }
                                }
                            }
                            if (!probeAvailable)
                            {
                                // The sentinels are int.MinValue+1 for a timeout and
                                // int.MinValue+2 for an unavailable probe, distinct from each
                                // other and from the unset int.MinValue.
                                rc = nativeTimedOut ? -2147483647 : -2147483646;
                                reason = nativeTimedOut
                                    ? "TEMP_UNAVAILABLE：TPM/平台密钥服务本次响应超时。隔离探测进程已终止；Mission Planner 不会被卡死，稍后会启动全新的探测进程重试。"
                                    : "TEMP_UNAVAILABLE：TPM 隔离探测暂时不可用。" + (string.IsNullOrWhiteSpace(nativeProbeReason) ? string.Empty : " " + nativeProbeReason);
                            }
                            else
                            {
                                rc = managedFlags;
                                // Success needs status 0 and exactly 32 bytes; any other
                                // combination yields a retryable reason that quotes rc.
                                if (rc != 0 || sharedManagedBytes == null || sharedManagedBytes.Length != 32)
                                    reason = "TEMP_UNAVAILABLE：ZentaTia DeviceBinding v3 暂时无法建立，rc=" + rc + "。稍后将通过新的隔离进程重试。";
                                else
                                {
                                    Buffer.BlockCopy(sharedManagedBytes, 0, managedStableBytes, 0, 32);
                                    bool hardware = (nativeFlags & NativeFlagTpm) != 0;
                                    bool fallback = (nativeFlags & NativeFlagFallback) != 0;
                                    bool virtualized = (nativeFlags & NativeFlagVirtualized) != 0;
                                    bool localSecretBacked = (nativeFlags & NativeFlagLocalSecret) != 0;
                                    // A result must claim TPM or fallback provenance; flags with
                                    // neither bit, such as 4 alone, are refused even when the
                                    // bytes are valid.
                                    if (!hardware && !fallback)
                                        reason = "ZentaTia 未返回可信设备绑定类型，授权已拒绝。";
                                    else
                                    {
                                        string improvedB64 = Convert.ToBase64String(managedStableBytes);
                                        // The mismatch check applies only when a non-legacy prior
                                        // identity exists and differs from the new one; with no
                                        // prior identity, a matching one or a legacy one, the else
                                        // branch accepts the result directly.
                                        if (!continuityWasFallback
                                            && !string.IsNullOrWhiteSpace(continuityDeviceB64)
                                            && !string.Equals(improvedB64, continuityDeviceB64, StringComparison.Ordinal))
                                        {
                                            // Before ever demoting a hardware TPM result because
                                            // its current HMAC no longer matches, try to recover
                                            // the pre-existing fallback identity. This covers
                                            // provider key-blob mismatches and virtual-display
                                            // boot transitions while still refusing a third
                                            // provenance if the original fallback cannot be
                                            // reconstructed from already persisted local state.
                                            bool continuityRecovered = false;
                                            // Only a TPM result gets a second chance here; a
                                            // differing fallback result goes straight to the
                                            // refusal.
                                            if (hardware)
                                            {
                                                byte[] fallbackOnly;
                                                uint fallbackOnlyFlags;
                                                int fallbackOnlyRc;
                                                bool fallbackOnlyTimedOut;
                                                string fallbackOnlyReason;
                                                if (SaDeviceProbeBroker.TryProbeExistingFallbackBinding(
                                                        nativePath, SaEmbeddedNativeLoader.ResourceHash,
                                                        out fallbackOnly, out fallbackOnlyFlags,
                                                        out fallbackOnlyRc, out fallbackOnlyTimedOut,
                                                        out fallbackOnlyReason)
                                                    && !fallbackOnlyTimedOut && fallbackOnlyRc == 0
                                                    && fallbackOnly != null && fallbackOnly.Length == 32
                                                    && (fallbackOnlyFlags & NativeFlagFallback) != 0)
                                                {
                                                    string fallbackB64 = Convert.ToBase64String(fallbackOnly);
                                                    // The recovered fallback replaces the TPM result
                                                    // only when it reproduces the prior identity
                                                    // exactly; a different fallback still ends in
                                                    // refusal.
                                                    if (string.Equals(fallbackB64, continuityDeviceB64, StringComparison.Ordinal))
                                                    {
                                                        improvedB64 = fallbackB64;
                                                        hardware = false; fallback = true;
                                                        localSecretBacked = (fallbackOnlyFlags & NativeFlagLocalSecret) != 0;
                                                        continuityRecovered = true;
                                                    }
                                                }
                                                else if (emitDiagnostics && !string.IsNullOrWhiteSpace(fallbackOnlyReason))
                                                    SaBinaryBlackBoxLog.Record("AuthDevice", "DeviceIdentityV3.FallbackContinuityProbeFailed",
                                                        SaBinaryBlackBoxLog.Level.Warn, new object[]{
                                                            "reason", fallbackOnlyReason,
                                                            "timedOut", fallbackOnlyTimedOut,
                                                            "rc", fallbackOnlyRc });
                                                if (fallbackOnly != null)
                                                    Array.Clear(fallbackOnly, 0, fallbackOnly.Length);
                                            }
                                            // The refusal leaves both continuity stores untouched;
                                            // the reason is cached like any failure, so another
                                            // probe is allowed after two seconds.
                                            if (!continuityRecovered)
                                            {
                                                reason = "TEMP_UNAVAILABLE：当前设备提供程序返回了与已验证授权不同的设备 ID。"
                                                    + "为避免 TPM↔fallback、TPM 密钥重建或驱动瞬态造成身份劈叉，"
                                                    + "本次拒绝自动切换设备身份。";
                                            }
                                            else
                                            {
                                                deviceB64 = improvedB64;
                                                // Cache takes Sync while NativeProbeSync is still
                                                // held, matching the lock order above.
                                                Cache(deviceB64, null);
                                                if (emitDiagnostics)
                                                    SaBinaryBlackBoxLog.Record("AuthDevice", "DeviceIdentityV3.PinnedFallbackRecovered", SaBinaryBlackBoxLog.Level.Info,
                                                        new object[]{"provider", "ZentaTia-Fingerprint",
                                                            "identityModeLocked", true,
                                                            "installedNative", true, "isolatedProbe", true,
                                                            "devicePresent", true});
                                                // Both byte buffers are zeroed before returning; the
                                                // finally below clears managedStableBytes once more.
                                                Array.Clear(managedStableBytes, 0, managedStableBytes.Length);
                                                if (sharedManagedBytes != null)
                                                    Array.Clear(sharedManagedBytes, 0, sharedManagedBytes.Length);
                                                return true;
                                            }
                                        }
                                        else
                                        {
                                            // Accepted result: cached with a null reason, after
                                            // which every lookup in this process returns it from
                                            // the cache check without probing.
                                            deviceB64 = improvedB64;
                                            Cache(deviceB64, null);
                                            if (emitDiagnostics)
                                                SaBinaryBlackBoxLog.Record("AuthDevice", "DeviceIdentityV3.Success", SaBinaryBlackBoxLog.Level.Info,
                                                    new object[]{"provider", hardware ? "ZentaTia-TPM" : "ZentaTia-Fingerprint",
                                                        "hardwareBacked", hardware,
                                                        "fallbackLocalSecret", localSecretBacked,
                                                        "virtualized", virtualized,
                                                        "installedNative", true, "isolatedProbe", true,
                                                        // Version skew means the installer
                                                        // embedded a different C++ native and
                                                        // the plugin caller/callee identity
                                                        // contract is no longer synchronous.
                                                        // Diagnostics must expose the value so
                                                        // failures can be diagnosed without
                                                        // changing any license or identity logic.
                                                        "nativeHash", SaEmbeddedNativeLoader.ResourceHash ?? string.Empty,
                                                        "devicePresent", true});
                                            Array.Clear(managedStableBytes, 0, managedStableBytes.Length);
                                            if (sharedManagedBytes != null)
                                                Array.Clear(sharedManagedBytes, 0, sharedManagedBytes.Length);
                                            return true;
                                        }
                                    }
                                }
                                // Reached on every non-returning path inside the probe block, so
                                // bytes from the probe or the VM derivation are wiped before
                                // leaving.
                                if (sharedManagedBytes != null)
                                    Array.Clear(sharedManagedBytes, 0, sharedManagedBytes.Length);
                            }
                        }
                        // Ensures a failure leaving the probe block always carries a reason with
                        // the last rc value.
                        if (string.IsNullOrWhiteSpace(reason))
                            reason = "TEMP_UNAVAILABLE：ZentaTia DeviceBinding v3 暂时无法建立，rc=" + rc + "。本次隔离探测未成功，将由后台继续重试。";
                    }
                    catch (EntryPointNotFoundException)
                    {
                        // Raised when the loaded native library lacks an export such as
                        // SA_AntiDebugScore; no fallback to the legacy identity is attempted.
                        reason = "TEMP_UNAVAILABLE：安装器部署的 ZentaTia 版本与当前插件不匹配。不会回退到旧设备身份，请使用官方安装器修复。";
                    }
                    catch (BadImageFormatException)
                    {
                        reason = "TEMP_UNAVAILABLE：安装器部署的 ZentaTia 架构与当前 Mission Planner 不匹配，请使用官方安装器修复。";
                    }
                    catch (DllNotFoundException)
                    {
                        reason = "TEMP_UNAVAILABLE：安装器部署的 ZentaTia 无法加载。不会切换设备身份或删除授权，请使用官方安装器修复。";
                    }
                    finally { Array.Clear(managedStableBytes, 0, managedStableBytes.Length); }
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including the anti-debug refusal and throws from the broker
                // or loader, becomes a retryable reason built from its message.
                reason = "TEMP_UNAVAILABLE：ZentaTia DeviceBinding v3 暂时异常：" + ex.Message;
            }

            if (string.IsNullOrWhiteSpace(reason))
                reason = "TEMP_UNAVAILABLE：暂时无法建立本机 ZentaTia DeviceBinding v3。保留现有可信授权状态并稍后重试。";
            // Every failing path past the UI-thread check ends here: the reason is cached,
            // starting the two-second window in which callers get this failure without a new
            // probe.
            Cache(null, reason);
            if (emitDiagnostics)
                SaBinaryBlackBoxLog.RecordAuthDecision("DeviceIdentityV3.Failed", false, reason);
            return false;
        }

        private static bool IsLikelyWinFormsUiThread()
        {
            try
            {
                // Counted as a UI thread only when the thread is STA and running a WinForms
                // message loop; any exception counts as not UI.
                return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA
                    && System.Windows.Forms.Application.MessageLoop;
            }
            catch { return false; }
        }

        private static bool TryGetOrCreateVmSoftwareBinding(out byte[] binding, out string reason)
        {
            binding = null;
            reason = null;
            // The VM check is repeated here, so no software binding is derived unless the BIOS
            // strings match a hypervisor marker.
            if (!IsVirtualMachineLikely())
            {
                reason = "VM software DeviceBinding is restricted to recognized virtualized guests.";
                return false;
            }
            byte[] secret = null;
            try
            {
                // The secret must be exactly 32 bytes; on failure the secret helper's reason is
                // passed through.
                if (!TryReadOrCreateVmFallbackSecret(out secret, out reason)
                    || secret == null || secret.Length != 32)
                    return false;

                // The binding depends on both the secret and these anchor values: a changed
                // MachineGuid or BIOS string yields a different HMAC.
                string material = BuildVmAnchorMaterial();
                if (string.IsNullOrWhiteSpace(material))
                {
                    reason = "VM device anchors are unavailable; software DeviceBinding was not created.";
                    return false;
                }
                // The payload is a fixed label, a bar and the anchor string in UTF-8; HMAC-SHA256
                // keyed with the secret yields 32 bytes.
                byte[] payload = Encoding.UTF8.GetBytes(
                    "ContentFlow.DeviceBinding.VMSoftware.v1|" + material);
                try
                {
                    using (var hmac = new HMACSHA256(secret))
                        binding = hmac.ComputeHash(payload);
                }
                finally { Array.Clear(payload, 0, payload.Length); }
                if (binding == null || binding.Length != 32)
                {
                    if (binding != null) Array.Clear(binding, 0, binding.Length);
                    binding = null;
                    reason = "VM software DeviceBinding generation failed.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                if (binding != null) Array.Clear(binding, 0, binding.Length);
                binding = null;
                reason = "VM software DeviceBinding failed: " + ex.Message;
                return false;
            }
            finally
            {
                // The secret is wiped on every exit, success included; only the derived binding
                // leaves this method.
                if (secret != null) Array.Clear(secret, 0, secret.Length);
            }
        }

        private static bool TryReadOrCreateVmFallbackSecret(out byte[] secret, out string reason)
        {
            secret = null; reason = null;
            // Stored beside the continuity file in the machine-wide application data folder.
            string path = GetVmFallbackSecretPath();
            if (string.IsNullOrWhiteSpace(path))
            { reason = "VM fallback secret storage path is unavailable."; return false; }
            // Entropy is the SHA-256 of a fixed label and must be identical for Protect and
            // Unprotect, otherwise an existing file cannot be decrypted.
            byte[] entropy = Sha256Bytes("ContentFlow.DeviceBinding.VMSoftware.Secret.v1");
            try
            {
                // An existing file is never regenerated: if it decrypts to anything but 32 bytes,
                // or decryption throws, the method fails rather than overwrite it, since a new
                // secret would change the VM binding.
                if (File.Exists(path))
                {
                    byte[] protectedBytes = File.ReadAllBytes(path);
                    try
                    {
                        byte[] raw = ProtectedData.Unprotect(
                            protectedBytes, entropy,
                            DataProtectionScope.LocalMachine);
                        try
                        {
                            if (raw != null && raw.Length == 32)
                            {
                                secret = (byte[])raw.Clone();
                                return true;
                            }
                            reason = "Existing VM fallback secret is invalid.";
                            return false;
                        }
                        finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
                    }
                    finally { if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length); }
                }

                // Creation: 32 random bytes are DPAPI-protected with machine scope, written to a
                // uniquely named temp file, flushed to disk and then moved into place.
                byte[] generated = new byte[32];
                byte[] encrypted = null;
                string tmp = null;
                try
                {
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(generated);
                    encrypted = ProtectedData.Protect(generated, entropy,
                        DataProtectionScope.LocalMachine);
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                    tmp = path + ".tmp." + Guid.NewGuid().ToString("N");
                    using (var fs = new FileStream(tmp, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    { fs.Write(encrypted, 0, encrypted.Length); fs.Flush(true); }
                    try
                    {
                        // File.Move fails when the target already exists, so if two processes
                        // create a secret at once only one move wins.
                        File.Move(tmp, path);
                        tmp = null;
                        secret = (byte[])generated.Clone();
                        return true;
                    }
                    catch (IOException)
                    {
                        if (!string.IsNullOrWhiteSpace(tmp)) TryDeleteFile(tmp);
                        tmp = null;
                        // Lost race: the temp file is gone and the winner's secret is read and
                        // returned instead, so both processes derive the same binding; with no
                        // target file the IOException is rethrown.
                        if (!File.Exists(path)) throw;
                        byte[] raced = File.ReadAllBytes(path);
                        byte[] raw = null;
                        try
                        {
                            raw = ProtectedData.Unprotect(raced, entropy,
                                DataProtectionScope.LocalMachine);
                            if (raw == null || raw.Length != 32)
                            {
                                reason = "Concurrent VM fallback secret is invalid.";
                                return false;
                            }
                            secret = (byte[])raw.Clone();
                            return true;
                        }
                        finally
                        {
                            if (raw != null) Array.Clear(raw, 0, raw.Length);
                            Array.Clear(raced, 0, raced.Length);
                        }
                    }
                }
                finally
                {
                    // tmp is still set only when writing or moving failed before it was cleared.
                    if (!string.IsNullOrWhiteSpace(tmp)) TryDeleteFile(tmp);
                    Array.Clear(generated, 0, generated.Length);
                    if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                }
            }
            catch (Exception ex)
            {
                reason = "VM fallback secret storage failed: " + ex.Message;
                return false;
            }
            finally { Array.Clear(entropy, 0, entropy.Length); }
        }

        private static string GetVmFallbackSecretPath()
        {
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrWhiteSpace(root))
                    return Path.Combine(root, "Quantum", "ContentFlow",
                        "DeviceIdentity", VmFallbackSecretFileName);
            }
            catch { }
            return null;
        }

        private static string BuildVmAnchorMaterial()
        {
            var sb = new StringBuilder();
            // Anchor string example: a MachineGuid of ' ABC ' and a product of 'Foo' give
            // 'machineGuid=abc|product=foo'; a missing BIOS key leaves only the machineGuid part.
            AppendAnchor(sb, "machineGuid", ReadMachineGuid());
            try
            {
                using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(
                    @"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    if (bios != null)
                    {
                        // Values that are not strings become null through the as cast and are
                        // skipped like absent ones.
                        AppendAnchor(sb, "manufacturer", bios.GetValue("SystemManufacturer") as string);
                        AppendAnchor(sb, "product", bios.GetValue("SystemProductName") as string);
                        AppendAnchor(sb, "biosVendor", bios.GetValue("BIOSVendor") as string);
                        AppendAnchor(sb, "biosVersion", bios.GetValue("BIOSVersion") as string);
                        AppendAnchor(sb, "baseBoard", bios.GetValue("BaseBoardManufacturer") as string);
                        AppendAnchor(sb, "baseBoardProduct", bios.GetValue("BaseBoardProduct") as string);
                    }
                }
            }
            catch { }
            return sb.ToString();
        }

        private static void AppendAnchor(StringBuilder sb, string name, string value)
        {
            // Blank values are skipped entirely, so the anchor order stays fixed but an absent
            // anchor leaves no placeholder.
            if (sb == null || string.IsNullOrWhiteSpace(value))
                return;
            if (sb.Length > 0)
                sb.Append('|');
            // Values are trimmed and lowercased invariantly so case or spacing differences in
            // registry data do not change the binding.
            sb.Append(name).Append('=').Append(value.Trim().ToLowerInvariant());
        }

        private static bool IsVirtualMachineLikely()
        {
            try
            {
                string combined = string.Empty;
                using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(
                    @"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    if (bios != null)
                    {
                        // Four BIOS fields are joined with '|'; Convert.ToString turns a missing
                        // value into an empty string.
                        combined = string.Join("|", new[] {
                            Convert.ToString(bios.GetValue("SystemManufacturer")),
                            Convert.ToString(bios.GetValue("SystemProductName")),
                            Convert.ToString(bios.GetValue("BIOSVendor")),
                            Convert.ToString(bios.GetValue("BaseBoardManufacturer")) });
                    }
                }
                string lower = (combined ?? string.Empty).ToLowerInvariant();
                // Ordinal substring match against ten lowercase hypervisor markers; the first hit
                // returns true, while registry errors or a missing BIOS key give false.
                string[] markers = new[] { "vmware", "virtualbox", "virtual machine", "qemu",
                    "kvm", "xen", "parallels", "bochs", "bhyve", "innotek" };
                for (int i = 0; i < markers.Length; i++)
                    if (lower.IndexOf(markers[i], StringComparison.Ordinal) >= 0) return true;
            }
            catch { }
            return false;
        }

        internal static bool TryGetLegacyDeviceB64(
            string baseDir,
            out string deviceB64,
            out string reason)
        {
            // Gives the managed identity directly, with no native library, cache or continuity
            // check involved.
            if (string.IsNullOrWhiteSpace(baseDir))
            {
                baseDir = AppDomain.CurrentDomain.BaseDirectory;
            }

            return TryGetManagedStableDeviceB64(
                baseDir,
                out deviceB64,
                out reason);
        }

        private static void Cache(string deviceB64, string reason)
        {
            lock (Sync)
            {
                // Records every outcome: a success stores the identity with a zero failure stamp,
                // a failure stores the reason and the current UTC ticks that start the retry
                // window. A null or blank identity counts as failure.
                _cachedTried = true;
                _cachedDeviceB64 = deviceB64;
                _cachedReason = reason;
                _lastFailureUtcTicks = string.IsNullOrWhiteSpace(deviceB64)
                    ? DateTime.UtcNow.Ticks
                    : 0;
            }
        }

        // ---------------------------------------------------------------
        // Trusted device continuity
        //
        // The machine-wide copy lives under ProgramData; a per-user copy under
        // LocalApplicationData mirrors it. Both are protected with
        // LocalMachine DPAPI and never transferrable across machines.
        //
        // Format:
        //   "CF_DEVICE_TRUST_V1|<UTC ticks>|<device-b64>"
        //
        // When the copies disagree the newer record wins and is written back
        // to both stores; equal timestamps with different devices fail closed.
        // ---------------------------------------------------------------

        private sealed class TrustedContinuityRecord
        {
            /// <summary>
            /// Device holds the base64 identity and UpdatedUtcTicks the UTC tick stamp used to pick
            /// the newer of two records.
            /// </summary>
            internal string Device;
            internal long UpdatedUtcTicks;
        }

        /// <summary>
        /// Atomically commits a newly validated stable device identity to all
        /// reliable continuity stores. Replacing a different existing identity
        /// is permitted only when the caller passes allowReplace.
        /// </summary>
        internal static bool CommitTrustedDeviceContinuity(string deviceB64, bool allowReplace)
        {
            // Only a base64 string that decodes to exactly 32 bytes is committed.
            if (!IsValidDeviceB64(deviceB64))
                return false;

            lock (TrustedContinuitySync)
            {
                TrustedContinuityRecord machineRecord;
                bool haveMachine = TryReadTrustedContinuityFile(
                    GetTrustedContinuityMachinePath(), out machineRecord);
                TrustedContinuityRecord mirrorRecord;
                bool haveMirror = TryReadTrustedContinuityFile(
                    GetTrustedContinuityMirrorPath(), out mirrorRecord);
                // The current identity is the merged view of both stores; a conflicting pair with
                // equal stamps yields null, which lets any new identity be written.
                var existing = ChooseTrustedContinuity(
                    haveMachine ? machineRecord : null,
                    haveMirror ? mirrorRecord : null);
                if (existing != null
                    && !string.Equals(existing.Device, deviceB64, StringComparison.Ordinal)
                    && !allowReplace)
                {
                    return false;
                }

                // Stamps increase strictly: if the clock reads at or before the existing record,
                // the stamp becomes that record plus one tick. Example: existing 1000 and now 900
                // give 1001, so the new record wins later comparisons.
                long stamp = DateTime.UtcNow.Ticks;
                if (existing != null && stamp <= existing.UpdatedUtcTicks)
                    stamp = existing.UpdatedUtcTicks + 1L;
                var record = new TrustedContinuityRecord
                {
                    Device = deviceB64,
                    UpdatedUtcTicks = stamp
                };
                // Both stores are written; the commit counts as success if at least one write
                // succeeded.
                bool machine = TryWriteTrustedContinuityFile(GetTrustedContinuityMachinePath(), record);
                bool mirror = TryWriteTrustedContinuityFile(GetTrustedContinuityMirrorPath(), record);
                return machine || mirror;
            }
        }

        private static bool TryReadTrustedDeviceContinuity(out string deviceB64)
        {
            deviceB64 = null;
            lock (TrustedContinuitySync)
            {
                TrustedContinuityRecord machineRecord, mirrorRecord;
                bool haveMachine = TryReadTrustedContinuityFile(
                    GetTrustedContinuityMachinePath(), out machineRecord);
                bool haveMirror = TryReadTrustedContinuityFile(
                    GetTrustedContinuityMirrorPath(), out mirrorRecord);
                var chosen = ChooseTrustedContinuity(
                    haveMachine ? machineRecord : null,
                    haveMirror ? mirrorRecord : null);
                // No readable record, or two records with different devices and equal stamps,
                // yields no identity.
                if (chosen == null)
                    return false;

                deviceB64 = chosen.Device;
                // Whichever store is missing or differs from the chosen record is rewritten with
                // it; write failures are ignored.
                if (!haveMachine || !SameTrustedContinuity(machineRecord, chosen))
                    TryWriteTrustedContinuityFile(GetTrustedContinuityMachinePath(), chosen);
                if (!haveMirror || !SameTrustedContinuity(mirrorRecord, chosen))
                    TryWriteTrustedContinuityFile(GetTrustedContinuityMirrorPath(), chosen);
                return true;
            }
        }

        private static TrustedContinuityRecord ChooseTrustedContinuity(
            TrustedContinuityRecord a,
            TrustedContinuityRecord b)
        {
            // Example: a=(X,100), b=(Y,200) returns b; a=(X,200), b=(X,100) returns a; a=(X,100),
            // b=(Y,100) returns null.
            if (a == null) return b;
            if (b == null) return a;
            if (string.Equals(a.Device, b.Device, StringComparison.Ordinal))
                return a.UpdatedUtcTicks >= b.UpdatedUtcTicks ? a : b;

            if (a.UpdatedUtcTicks > b.UpdatedUtcTicks) return a;
            if (b.UpdatedUtcTicks > a.UpdatedUtcTicks) return b;
            return null; // Conflict without a clear winner: fail closed.
        }

        private static bool SameTrustedContinuity(
            TrustedContinuityRecord a,
            TrustedContinuityRecord b)
        {
            // Records match only when stamp and device are both equal; null never matches, which
            // forces a rewrite of a missing store.
            return a != null && b != null
                && a.UpdatedUtcTicks == b.UpdatedUtcTicks
                && string.Equals(a.Device, b.Device, StringComparison.Ordinal);
        }

        private static bool TryReadTrustedContinuityFile(string path, out TrustedContinuityRecord record)
        {
            record = null;
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                if (!File.Exists(path)) return false;
                byte[] encoded = File.ReadAllBytes(path);
                // Files that are empty or larger than 16384 bytes are rejected before decryption.
                if (encoded == null || encoded.Length == 0 || encoded.Length > 16384) return false;
                byte[] entropy = GetTrustedContinuityEntropy();
                byte[] raw = null;
                try
                {
                    raw = ProtectedData.Unprotect(encoded, entropy, DataProtectionScope.LocalMachine);
                    // The plaintext must split into exactly the magic, a positive tick count and a
                    // valid 32-byte base64 device; the base64 alphabet has no '|', so the device
                    // never adds fields.
                    string[] fields = Encoding.UTF8.GetString(raw ?? new byte[0])
                        .Split('|');
                    long ticks;
                    if (fields.Length != 3
                        || !string.Equals(fields[0], TrustedContinuityMagic, StringComparison.Ordinal)
                        || !long.TryParse(fields[1], out ticks)
                        || ticks <= 0
                        || !IsValidDeviceB64(fields[2]))
                    {
                        return false;
                    }
                    record = new TrustedContinuityRecord
                    {
                        UpdatedUtcTicks = ticks,
                        Device = fields[2]
                    };
                    return true;
                }
                finally
                {
                    if (raw != null) Array.Clear(raw, 0, raw.Length);
                    Array.Clear(entropy, 0, entropy.Length);
                    Array.Clear(encoded, 0, encoded.Length);
                }
            }
            catch
            {
                // Any decryption, parse or I/O exception is reported as no record, so a corrupt
                // store is left out of the merge.
                return false;
            }
        }

        private static bool TryWriteTrustedContinuityFile(string path, TrustedContinuityRecord record)
        {
            if (string.IsNullOrWhiteSpace(path) || record == null || !IsValidDeviceB64(record.Device))
                return false;

            byte[] raw = null;
            byte[] entropy = null;
            byte[] encoded = null;
            string tempPath = null;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                    System.IO.Directory.CreateDirectory(dir);

                // Serialized as magic|ticks|device with invariant-culture digits, the exact form
                // TryReadTrustedContinuityFile parses.
                string payload =
                    TrustedContinuityMagic + "|"
                    + record.UpdatedUtcTicks.ToString(CultureInfo.InvariantCulture) + "|"
                    + record.Device;
                raw = Encoding.UTF8.GetBytes(payload);
                entropy = GetTrustedContinuityEntropy();
                encoded = ProtectedData.Protect(raw, entropy, DataProtectionScope.LocalMachine);

                // The uniquely named temp file is fully written and flushed to disk before it
                // replaces the target, so a failed write leaves the old file intact.
                tempPath = path + ".tmp." + Guid.NewGuid().ToString("N");
                using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.Write(encoded, 0, encoded.Length);
                    fs.Flush(true);
                }

                if (File.Exists(path))
                {
                    string backup = path + ".bak";
                    try
                    {
                        // File.Replace swaps in the temp file and keeps the old content as .bak,
                        // which is then deleted; if the replace throws, the method returns false
                        // and the finally removes the temp file.
                        File.Replace(tempPath, path, backup, true);
                        TryDeleteFile(backup);
                        tempPath = null;
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    // No existing target, so a plain move puts the new file in place.
                    File.Move(tempPath, path);
                    tempPath = null;
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(tempPath))
                    TryDeleteFile(tempPath);
                if (raw != null) Array.Clear(raw, 0, raw.Length);
                if (entropy != null) Array.Clear(entropy, 0, entropy.Length);
                if (encoded != null) Array.Clear(encoded, 0, encoded.Length);
            }
        }

        private static byte[] GetTrustedContinuityEntropy()
        {
            // Fixed entropy shared by reads and writes of both continuity stores.
            return Sha256Bytes("ContentFlow.DeviceIdentity.TrustedContinuity.v1");
        }

        private static string GetTrustedContinuityMachinePath()
        {
            try
            {
                // Machine-wide copy under common application data, shared by all users of the
                // machine.
                string root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrWhiteSpace(root))
                    return Path.Combine(root, "Quantum", "ContentFlow", "DeviceIdentity", TrustedContinuityFileName);
            }
            catch { }
            return null;
        }

        private static string GetTrustedContinuityMirrorPath()
        {
            try
            {
                // Per-user mirror; same relative path and file name as the machine copy, only the
                // root differs.
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrWhiteSpace(root))
                    return Path.Combine(root, "Quantum", "ContentFlow", "DeviceIdentity", TrustedContinuityFileName);
            }
            catch { }
            return null;
        }

        private static bool IsValidDeviceB64(string deviceB64)
        {
            if (string.IsNullOrWhiteSpace(deviceB64)) return false;
            byte[] bytes = null;
            try
            {
                // Surrounding whitespace is ignored; any decoding error or a length other than 32
                // gives false, and the decoded bytes are zeroed after the check.
                bytes = Convert.FromBase64String(deviceB64.Trim());
                return bytes.Length == 32;
            }
            catch { return false; }
            finally
            {
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Best-effort delete used for cleanup; errors are swallowed.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        private static bool TryGetManagedStableDeviceB64(string baseDir, out string deviceB64, out string reason)
        {
            deviceB64 = null;
            reason = null;

            try
            {
                // First choice: SHA-256 of a fixed prefix plus the trimmed MachineGuid, so the
                // same MachineGuid always gives the same 32 bytes.
                string machineGuid = ReadMachineGuid();
                if (!string.IsNullOrWhiteSpace(machineGuid))
                {
                    byte[] raw = Sha256Bytes("ContentFlow.ManagedDevice.v1|MachineGuid|" + machineGuid.Trim());
                    deviceB64 = Convert.ToBase64String(raw);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failure here is recorded but does not stop the persisted-file attempt below;
                // if that attempt succeeds this reason stays set alongside the identity.
                reason = "MachineGuid 读取失败：" + ex.Message;
            }

            try
            {
                // Second choice: a persisted 32-byte value, created with random bytes on first
                // use.
                byte[] raw = ReadOrCreatePersistedDeviceBytes(baseDir);
                if (raw != null && raw.Length == 32)
                {
                    deviceB64 = Convert.ToBase64String(raw);
                    return true;
                }

                reason = "持久设备码文件无效";
                return false;
            }
            catch (Exception ex)
            {
                reason = "托管设备码生成失败：" + ex.Message;
                return false;
            }
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // Tried in order: the default registry view, the explicit 64-bit view, then the
                // 32-bit view; the first non-blank value is returned trimmed, and null means none
                // was found.
                string value = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid",
                    null) as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            catch { }

            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                {
                    string value = key == null ? null : key.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }
            catch { }

            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry32))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                {
                    string value = key == null ? null : key.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }
            catch { }

            return null;
        }

        private static byte[] ReadOrCreatePersistedDeviceBytes(string baseDir)
        {
            // Starts at the machine-wide path; access denied switches it to sa.device.id under
            // baseDir.
            string path = GetPersistedDevicePath(baseDir);
            string directory = Path.GetDirectoryName(path);

            if (!string.IsNullOrWhiteSpace(directory)
                && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Up to three attempts. A 32-byte file is returned as is, any other non-empty file is
            // hashed to 32 bytes with SHA-256, and otherwise random bytes are written with
            // CreateNew so a file created concurrently is not overwritten.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        byte[] existing = File.ReadAllBytes(path);
                        if (existing != null && existing.Length == 32)
                        {
                            return existing;
                        }

                        if (existing != null && existing.Length > 0)
                        {
                            return Sha256Bytes(existing);
                        }
                    }

                    byte[] device = new byte[32];
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(device);
                    }

                    try
                    {
                        using (var fs = new FileStream(
                            path,
                            FileMode.CreateNew,
                            FileAccess.Write,
                            FileShare.None))
                        {
                            fs.Write(device, 0, device.Length);
                        }

                        return device;
                    }
                    catch (IOException)
                    {
                        // CreateNew failed, for example because another process created the file;
                        // after 80, 160 then 240 ms the next attempt reads what is there.
                        Thread.Sleep(80 * (attempt + 1));
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied anywhere in an attempt moves the remaining attempts to the
                    // application directory.
                    path = Path.Combine(
                        string.IsNullOrWhiteSpace(baseDir)
                            ? AppDomain.CurrentDomain.BaseDirectory
                            : baseDir,
                        "sa.device.id");

                    directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(directory)
                        && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                }
            }

            // Final read once the attempts are used up; null if no usable file exists.
            if (File.Exists(path))
            {
                byte[] existing = File.ReadAllBytes(path);
                if (existing != null && existing.Length == 32)
                {
                    return existing;
                }

                if (existing != null && existing.Length > 0)
                {
                    return Sha256Bytes(existing);
                }
            }

            return null;
        }

        private static string GetPersistedDevicePath(string baseDir)
        {
            try
            {
                string programData = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);

                if (!string.IsNullOrWhiteSpace(programData))
                {
                    return Path.Combine(
                        programData,
                        "Quantum",
                        "ContentFlow",
                        "sa_device_id_v1.bin");
                }
            }
            catch { }

            // baseDir is used only when the common application data folder cannot be resolved.
            return Path.Combine(
                string.IsNullOrWhiteSpace(baseDir)
                    ? AppDomain.CurrentDomain.BaseDirectory
                    : baseDir,
                "sa.device.id");
        }

        private static byte[] Sha256Bytes(string text)
        {
            // Null text hashes as the empty string.
            return Sha256Bytes(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        private static byte[] Sha256Bytes(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                // Null input hashes as an empty array, always giving 32 bytes.
                return sha.ComputeHash(bytes ?? new byte[0]);
            }
        }

        private static string DiscoverVendorBlob(string baseDir)
        {
            // Search order: a path in the SA_VENDOR_BLOB environment variable, two file names in
            // baseDir, then a vendor folder under common application data; the first existing file
            // wins, null if none does.
            string e1 = Environment.GetEnvironmentVariable("SA_VENDOR_BLOB");
            if (!string.IsNullOrWhiteSpace(e1) && File.Exists(e1))
            {
                return e1;
            }

            string p1 = Path.Combine(baseDir, "sa_vendor_pubkey.blob");
            if (File.Exists(p1))
            {
                return p1;
            }

            string p2 = Path.Combine(baseDir, "zentatia_pub.blob");
            if (File.Exists(p2))
            {
                return p2;
            }

            string e2 = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ZentaTia",
                "sa_vendor_pubkey.blob");

            if (File.Exists(e2))
            {
                return e2;
            }

            return null;
        }

    }
}
