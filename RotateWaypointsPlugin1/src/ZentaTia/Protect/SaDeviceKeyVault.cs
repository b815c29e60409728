/*
 * Keeps one per-process ECDSA P-256 signing key, stored under a single fixed CNG key name, and
 * derives a stable device identity from its public key. The TPM-backed platform provider is
 * preferred; the software key storage provider is used only when such a key already exists or when
 * a native probe confirms there is no TPM. TryGetOrCreate resolves or creates the key, reads its
 * public blob, hashes it into an ID, proves the private key can sign, and caches the result under
 * Sync. After that, TryResolveProvider stays on the cached provider, and TryGetExisting, TrySign
 * and the verify methods only open existing keys. Platform operations go through
 * SaDeviceKeyBroker, software operations call CngKey directly, and TryGetOrCreate, TryGetExisting
 * and TrySign avoid blocking a WinForms UI thread by returning cached data or queueing a
 * background warmup.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using RotateWaypointsPlugin1;

namespace ZentaTia.Protect
{
    internal static class SaDeviceKeyVault
    {
        /// <summary>
        /// The single persisted key name used with both providers. Every lookup, open, sign and
        /// create uses it, so a key stored under any other name is never found and a new one would
        /// be created instead.
        /// </summary>
        private const string KeyName = "RalriTro.MissionPlanner.DeviceIdentity.v2";
        /// <summary>
        /// Compared by provider name in IsPlatformProvider. Every operation against this provider
        /// is routed through SaDeviceKeyBroker instead of CngKey.
        /// </summary>
        private static readonly CngProvider PlatformProvider = new CngProvider("Microsoft Platform Crypto Provider");
        /// <summary>
        /// Reached directly through CngKey.Exists/Open/Create. New keys are created here only after
        /// TryConfirmNoTpmForSoftwareKeyCreation succeeds.
        /// </summary>
        private static readonly CngProvider SoftwareProvider = new CngProvider("Microsoft Software Key Storage Provider");
        /// <summary>
        /// Guards _cached, _cachedReason, _attempted and _lastFailureUtcTicks. Key store probes,
        /// reads and signing run outside this lock, so a slow provider does not hold it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// The key bound to this process. Values are copied through Clone when stored and when
        /// handed out, so callers can clear their PublicBlob without wiping the cache. Once set,
        /// TryResolveProvider refuses to use any other provider.
        /// </summary>
        private static DeviceKeyInfo _cached;
        private static string _cachedReason;
        /// <summary>
        /// Together with _lastFailureUtcTicks this forms a short failure backoff for
        /// TryGetOrCreate. After a failure, calls inside FailureRetryDelay return the stored reason
        /// instead of probing the key store again.
        /// </summary>
        private static bool _attempted;
        /// <summary>
        /// Zero means success or no recorded failure; otherwise it holds the UTC ticks of the last
        /// failed TryGetOrCreate.
        /// </summary>
        private static long _lastFailureUtcTicks;
        private static readonly TimeSpan FailureRetryDelay = TimeSpan.FromSeconds(2.0);
        /// <summary>
        /// Set to 1 while a warmup work item is queued or running, and reset to 0 when it ends.
        /// Interlocked access keeps at most one warmup in flight.
        /// </summary>
        private static int _existingWarmupQueued;

        /// <summary>
        /// Snapshot of the bound key. DeviceIdB64 and KeyIdHex encode the same SHA-256 digest in
        /// Base64 and in lowercase hex. PublicBlob holds the key in EccPublicBlob format, and
        /// Virtualized records the VM check taken when the key was read.
        /// </summary>
        internal sealed class DeviceKeyInfo
        {
            public string DeviceIdB64;
            public string KeyIdHex;
            public string ProviderName;
            public bool HardwareBacked;
            public bool Virtualized;
            public byte[] PublicBlob;
        }

        /// <summary>
        /// Returns a clone of the bound key, resolving or creating it on first use. On a worker
        /// thread a successful result is cached for the life of the process, and a failure is
        /// cached for FailureRetryDelay. The caller owns the returned PublicBlob.
        /// </summary>
        internal static bool TryGetOrCreate(out DeviceKeyInfo info, out string reason)
        {
            // On a UI thread only a non-blocking TryEnter is used. If the lock is busy or nothing
            // is cached, the call fails at once instead of waiting on the TPM.
            if (IsLikelyWinFormsUiThread())
            {
                bool entered = false;
                try
                {
                    entered = Monitor.TryEnter(Sync);
                    if (entered && _cached != null)
                    {
                        info = Clone(_cached);
                        reason = null;
                        return true;
                    }
                }
                finally
                {
                    if (entered) Monitor.Exit(Sync);
                }

                // The warmup only opens an existing key (allowCreate false), so a missing key is
                // never created from this path; a worker-thread call is needed for creation.
                BeginBackgroundExistingWarmup();
                info = null;
                reason = "TEMP_UNAVAILABLE：设备签名密钥正在后台安全探测，界面线程不会等待 TPM。";
                return false;
            }

            lock (Sync)
            {
                // A success is sticky: once cached, no later call on this path touches the key
                // store again.
                if (_attempted && _cached != null)
                {
                    info = Clone(_cached);
                    reason = _cachedReason;
                    return true;
                }
                // Example: a failure at T and a call at T+1.5s gives elapsed below 2s, so the old
                // reason is returned. A call at T+2.5s clears _attempted and retries. A negative
                // elapsed (clock moved backwards) also falls through to a retry.
                if (_attempted && _cached == null && _lastFailureUtcTicks > 0L)
                {
                    TimeSpan elapsed = DateTime.UtcNow - new DateTime(_lastFailureUtcTicks, DateTimeKind.Utc);
                    if (elapsed >= TimeSpan.Zero && elapsed < FailureRetryDelay)
                    {
                        info = null;
                        reason = _cachedReason;
                        return false;
                    }
                    _attempted = false;
                }
            }

            // Resolution runs without the lock, so two worker threads can both resolve at once;
            // whichever writes the cache last wins.
            DeviceKeyInfo created = null;
            string resolveReason = null;
            try
            {
                CngProvider provider;
                // allowCreate true lets TryResolveProvider create a TPM key, or a software key
                // once TPM absence is confirmed. Any failure is turned into an exception so the
                // single catch below records it.
                if (!TryResolveProvider(true, out provider, out resolveReason) || provider == null) throw new CryptographicException(resolveReason ?? "无法创建本机设备密钥");
                created = ReadKeyInfo(provider);
                byte[] selfTest;
                string testReason;
                // Proof of possession: the private key must produce a signature through the same
                // provider. Only the success of the signing call is checked, and the signature
                // bytes are wiped straight away.
                if (!TrySignWithProvider(provider, Encoding.UTF8.GetBytes("RalriTro.DeviceKey.v2.selftest"), out selfTest, out testReason)) throw new CryptographicException("设备密钥无法完成持有证明：" + testReason);
                if (selfTest != null) Array.Clear(selfTest, 0, selfTest.Length);
            }
            catch (Exception ex)
            {
                resolveReason = ex.Message;
                created = null;
            }

            lock (Sync)
            {
                _attempted = true;
                // Clone(null) is null, so a failure stores no key, and a success stores a private
                // copy that cannot be cleared through the returned info.
                _cached = Clone(created);
                _cachedReason = resolveReason;
                _lastFailureUtcTicks = created == null ? DateTime.UtcNow.Ticks : 0L;
                info = Clone(_cached);
                reason = _cachedReason;
            }
            return info != null;
        }

        /// <summary>
        /// Like TryGetOrCreate but never creates a key. On a worker thread with an empty cache, it
        /// resolves and reads the key on every call and does not store the result in _cached.
        /// </summary>
        internal static bool TryGetExisting(out DeviceKeyInfo info, out string reason)
        {
            if (IsLikelyWinFormsUiThread())
            {
                bool entered = false;
                try
                {
                    entered = Monitor.TryEnter(Sync);
                    if (entered && _cached != null)
                    {
                        info = Clone(_cached);
                        reason = null;
                        return true;
                    }
                }
                finally
                {
                    if (entered) Monitor.Exit(Sync);
                }
                BeginBackgroundExistingWarmup();
                info = null;
                reason = "TEMP_UNAVAILABLE：设备签名密钥正在后台探测，界面线程不会等待 TPM。";
                return false;
            }

            lock (Sync)
            {
                // Only a cached key counts here. A recorded failure does not cut this method
                // short, so it probes the key store again.
                if (_attempted && _cached != null)
                {
                    info = Clone(_cached);
                    reason = null;
                    return true;
                }
            }

            info = null;
            reason = null;
            try
            {
                CngProvider provider;
                // When the key is missing or a provider cannot be reached, TryResolveProvider
                // supplies the reason and this returns false without an exception.
                if (!TryResolveProvider(false, out provider, out reason) || provider == null) return false;
                info = ReadKeyInfo(provider);
                return info != null;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                SaOfflineAuthBlackBox.RecordException(
                    SaBinaryBlackBoxLog.Level.Warn,
                    "DeviceKey.OpenExistingException",
                    "DeviceKeyVault",
                    "transient_cng_or_tpm",
                    "open-existing-key",
                    reason,
                    ex);
                info = null;
                return false;
            }
        }

        /// <summary>
        /// Signs data with the resolved existing key; a null data argument is signed as an empty
        /// array. A call on a UI thread always fails immediately and only queues a warmup. On
        /// worker threads this never creates a key.
        /// </summary>
        internal static bool TrySign(byte[] data, out byte[] signature, out string reason)
        {
            signature = null;
            reason = null;
            if (IsLikelyWinFormsUiThread())
            {
                BeginBackgroundExistingWarmup();
                reason = "TEMP_UNAVAILABLE：设备签名正在后台处理，界面线程不会等待 TPM/CNG。";
                return false;
            }

            try
            {
                CngProvider provider;
                if (!TryResolveProvider(false, out provider, out reason) || provider == null) return false;
                return TrySignWithProvider(provider, data, out signature, out reason);
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that discards the mismatch flag.
        /// </summary>
        internal static bool TryVerifySignature(byte[] data, byte[] signature, out string reason)
        {
            bool cryptographicMismatch;
            return TryVerifySignature(data, signature, out reason, out cryptographicMismatch);
        }

        /// <summary>
        /// Checks the signature against the public blob from TryGetExisting, using ECDSA with
        /// SHA-256. cryptographicMismatch is true only when verification actually ran and failed.
        /// It stays false when the key is unavailable or when import or verification throws, so
        /// callers can tell a wrong signature from a check that could not run.
        /// </summary>
        internal static bool TryVerifySignature(byte[] data, byte[] signature, out string reason, out bool cryptographicMismatch)
        {
            reason = null;
            cryptographicMismatch = false;
            DeviceKeyInfo info;
            if (!TryGetExisting(out info, out reason) || info == null || info.PublicBlob == null)
                return false;
            try
            {
                using (CngKey importedKey = CngKey.Import(info.PublicBlob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(importedKey))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    // Null inputs are replaced by empty arrays before verifying.
                    if (!ecdsa.VerifyData(data ?? new byte[0], signature ?? new byte[0]))
                    {
                        reason = "设备密钥签名不匹配";
                        cryptographicMismatch = true;
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                cryptographicMismatch = false;
                return false;
            }
            finally
            {
                // info is a private clone, so clearing its blob does not touch the cache.
                if (info.PublicBlob != null) Array.Clear(info.PublicBlob, 0, info.PublicBlob.Length);
            }
        }

        /// <summary>
        /// Signs a fresh 32-byte random challenge through TrySign and verifies it against the
        /// public blob from TryGetExisting. This shows that the signing key is the one behind the
        /// reported identity. TrySign refuses UI threads, so this always returns false on one.
        /// </summary>
        internal static bool TryVerifyLocalPossession(out string reason)
        {
            reason = null;
            DeviceKeyInfo info;
            if (!TryGetExisting(out info, out reason) || info == null || info.PublicBlob == null)
                return false;
            byte[] challenge = new byte[32];
            byte[] signature = null;
            try
            {
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(challenge);
                // TrySign resolves its provider on its own, so a key store change between these
                // two calls surfaces as a verification failure.
                if (!TrySign(challenge, out signature, out reason)) return false;
                using (CngKey importedKey = CngKey.Import(info.PublicBlob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(importedKey))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    if (!ecdsa.VerifyData(challenge, signature))
                    {
                        reason = "设备私钥持有证明失败";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
            finally
            {
                // The challenge, the signature and the cloned blob are all wiped, whichever path
                // returned.
                Array.Clear(challenge, 0, challenge.Length);
                if (signature != null) Array.Clear(signature, 0, signature.Length);
                if (info.PublicBlob != null) Array.Clear(info.PublicBlob, 0, info.PublicBlob.Length);
            }
        }

        /// <summary>
        /// Strict offline use needs all three: an existing key, a Virtualized flag that is false,
        /// and a passing possession check. The Virtualized value is the one captured when the key
        /// info was read.
        /// </summary>
        internal static bool CanUseStrictOffline(out string reason)
        {
            reason = null;
            DeviceKeyInfo info;
            if (!TryGetExisting(out info, out reason) || info == null) return false;
            // When the registry looks like a virtual machine, this is refused even if the key
            // itself is usable.
            if (info.Virtualized)
            {
                reason = "检测到虚拟化运行环境。为防止 VM/vTPM 快照克隆，虚拟机不提供长期离线授权。";
                return false;
            }
            return TryVerifyLocalPossession(out reason);
        }

        /// <summary>
        /// Returns "" on any failure, hiding the reason. Unlike GetExistingKeyIdHexOrEmpty, this
        /// can create a key when called off the UI thread.
        /// </summary>
        internal static string GetKeyIdHexOrEmpty()
        {
            DeviceKeyInfo info;
            string reason;
            if (!TryGetOrCreate(out info, out reason) || info == null) return string.Empty;
            try { return info.KeyIdHex ?? string.Empty; }
            finally
            {
                // Only the ID string is needed, so the blob clone is wiped before returning.
                if (info.PublicBlob != null) Array.Clear(info.PublicBlob, 0, info.PublicBlob.Length);
            }
        }

        internal static string GetExistingKeyIdHexOrEmpty()
        {
            DeviceKeyInfo info;
            string reason;
            if (!TryGetExisting(out info, out reason) || info == null) return string.Empty;
            try { return info.KeyIdHex ?? string.Empty; }
            finally
            {
                if (info.PublicBlob != null) Array.Clear(info.PublicBlob, 0, info.PublicBlob.Length);
            }
        }

        /// <summary>
        /// Gathers the cached key ID plus the IDs of keys present in either provider, skipping
        /// case-insensitive duplicates of IDs already in the list. Provider failures are reported
        /// only when no ID at all is found. It does not check for a UI thread, and it probes both
        /// providers on every call.
        /// </summary>
        internal static bool TryGetExistingKeyIds(out string[] keyIds, out string reason)
        {
            keyIds = new string[0];
            reason = null;
            List<string> ids = new List<string>(2);
            List<string> failures = new List<string>(2);
            lock (Sync)
            {
                if (_cached != null && !string.IsNullOrWhiteSpace(_cached.KeyIdHex)) ids.Add(_cached.KeyIdHex);
            }
            CollectExistingKeyId(PlatformProvider, ids, failures);
            CollectExistingKeyId(SoftwareProvider, ids, failures);
            if (ids.Count == 0)
            {
                reason = failures.Count > 0 ? string.Join("; ", failures.ToArray()) : "设备密钥不存在";
                return false;
            }
            keyIds = ids.ToArray();
            return true;
        }

        /// <summary>
        /// Binds the process to keyId only if nothing is cached or the cached key already matches;
        /// it never replaces a different bound key.
        /// </summary>
        internal static bool TryPinExistingKeyId(string keyId, out string reason)
        {
            return TryPinExistingKeyIdCore(keyId, false, out reason);
        }

        /// <summary>
        /// Same as TryPinExistingKeyId, except that it may replace an already bound key with the
        /// requested one.
        /// </summary>
        internal static bool TryPinExistingKeyIdFromProtectedAuthorization(string keyId, out string reason)
        {
            return TryPinExistingKeyIdCore(keyId, true, out reason);
        }

        /// <summary>
        /// Looks for keyId among the existing keys, platform provider first, and installs the first
        /// match as the cached key. Example: a cached ID "ab12..." and a keyId of "AB12..." match
        /// case-insensitively, so this returns true without touching the key store.
        /// </summary>
        private static bool TryPinExistingKeyIdCore(string keyId, bool allowRebindFromProtectedAuthorization, out string reason)
        {
            reason = null;
            if (string.IsNullOrWhiteSpace(keyId))
            {
                reason = "设备密钥标识为空";
                return false;
            }
            lock (Sync)
            {
                // Checking before the scan avoids probing key stores when a silent switch would be
                // refused anyway.
                if (_cached != null)
                {
                    if (string.Equals(_cached.KeyIdHex, keyId, StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (!allowRebindFromProtectedAuthorization)
                    {
                        reason = "当前进程已经绑定到另一把设备密钥，拒绝静默切换";
                        return false;
                    }
                }
            }
            DeviceKeyInfo selected = null;
            string failure = null;
            CngProvider[] providers = new CngProvider[] { PlatformProvider, SoftwareProvider };
            for (int i = 0; i < providers.Length; i++)
            {
                bool exists;
                string existsReason;
                // Only the last probe or read error is kept. If a later provider matches, any
                // earlier error is ignored.
                if (!TryKeyExists(providers[i], out exists, out existsReason))
                {
                    failure = existsReason;
                    continue;
                }
                if (!exists) continue;
                DeviceKeyInfo candidate = null;
                try
                {
                    candidate = ReadKeyInfo(providers[i]);
                    if (candidate != null && string.Equals(candidate.KeyIdHex, keyId, StringComparison.OrdinalIgnoreCase))
                    {
                        selected = candidate;
                        // Setting candidate to null keeps the finally below from wiping the
                        // selected key's blob.
                        candidate = null;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                }
                finally
                {
                    if (candidate != null && candidate.PublicBlob != null)
                        Array.Clear(candidate.PublicBlob, 0, candidate.PublicBlob.Length);
                }
            }
            if (selected == null)
            {
                reason = failure ?? "指定的设备密钥当前不可用";
                return false;
            }
            try
            {
                // Checked again under the lock because another thread may have bound a different
                // key during the unlocked scan.
                lock (Sync)
                {
                    if (_cached != null && !string.Equals(_cached.KeyIdHex, selected.KeyIdHex, StringComparison.OrdinalIgnoreCase)
                        && !allowRebindFromProtectedAuthorization)
                    {
                        reason = "当前进程已经绑定到另一把设备密钥，拒绝静默切换";
                        return false;
                    }
                    // The old cache owns its blob copy, and outstanding clones hold their own, so
                    // wiping it here affects no caller.
                    if (_cached != null && _cached.PublicBlob != null)
                        Array.Clear(_cached.PublicBlob, 0, _cached.PublicBlob.Length);
                    _attempted = true;
                    // A clone is stored because the finally below wipes selected.PublicBlob.
                    _cached = Clone(selected);
                    _cachedReason = null;
                    _lastFailureUtcTicks = 0L;
                }
                return true;
            }
            finally
            {
                if (selected.PublicBlob != null)
                    Array.Clear(selected.PublicBlob, 0, selected.PublicBlob.Length);
            }
        }

        /// <summary>
        /// Adds the provider's key ID to ids when the key exists and its ID is new. A probe or read
        /// error goes to failures prefixed with the provider name; a key that simply does not exist
        /// adds nothing.
        /// </summary>
        private static void CollectExistingKeyId(CngProvider provider, List<string> ids, List<string> failures)
        {
            bool exists;
            string reason;
            if (!TryKeyExists(provider, out exists, out reason))
            {
                failures.Add(provider.Provider + ": " + (reason ?? "provider unavailable"));
                return;
            }
            if (!exists) return;
            DeviceKeyInfo info = null;
            try
            {
                info = ReadKeyInfo(provider);
                if (info != null && !string.IsNullOrWhiteSpace(info.KeyIdHex))
                {
                    bool duplicate = false;
                    for (int i = 0; i < ids.Count; i++)
                        if (string.Equals(ids[i], info.KeyIdHex, StringComparison.OrdinalIgnoreCase))
                        {
                            duplicate = true;
                            break;
                        }
                    if (!duplicate) ids.Add(info.KeyIdHex);
                }
            }
            catch (Exception ex)
            {
                failures.Add(provider.Provider + ": " + ex.Message);
            }
            finally
            {
                // Only the ID string is kept, so the temporary blob is wiped.
                if (info != null && info.PublicBlob != null) Array.Clear(info.PublicBlob, 0, info.PublicBlob.Length);
            }
        }

        /// <summary>
        /// Picks the provider for KeyName in a fixed order. A cached provider always wins.
        /// Otherwise an existing TPM key, then an existing software key, is chosen. Only with
        /// allowCreate does it create a key: TPM first, and software only once TPM absence is
        /// confirmed. Each failure returns false with a reason and does not throw.
        /// </summary>
        private static bool TryResolveProvider(bool allowCreate, out CngProvider provider, out string reason)
        {
            provider = null;
            reason = null;
            CngProvider cachedProvider;
            if (TryGetCachedProvider(out cachedProvider))
            {
                bool cachedProviderExists;
                string cachedProviderReason;
                // Once a key is bound, an unreachable or invisible key is a failure rather than a
                // cue to fall back to the other provider. This stops the process identity from
                // silently changing.
                if (!TryKeyExists(cachedProvider, out cachedProviderExists, out cachedProviderReason))
                {
                    reason = "已绑定的设备密钥提供程序暂时不可用：" + cachedProviderReason;
                    SaOfflineAuthBlackBox.Record(
                        SaBinaryBlackBoxLog.Level.Warn,
                        "DeviceKey.CachedProviderUnavailable",
                        "DeviceKeyVault",
                        "transient_cng_or_tpm",
                        "resolve-provider",
                        reason,
                        false,
                        new object[] { "providerName", cachedProvider.Provider });
                    return false;
                }
                if (!cachedProviderExists)
                {
                    reason = "已绑定的设备密钥当前不可见，拒绝切换到其他设备密钥";
                    SaOfflineAuthBlackBox.Record(
                        SaBinaryBlackBoxLog.Level.Warn,
                        "DeviceKey.CachedKeyNotVisible",
                        "DeviceKeyVault",
                        "transient_key_visibility",
                        "resolve-provider",
                        reason,
                        false,
                        new object[] { "providerName", cachedProvider.Provider });
                    return false;
                }
                provider = cachedProvider;
                return true;
            }

            bool platformSoftwareFallbackConfirmed = false;
            bool platformExists;
            string platformReason;
            // If the TPM probe itself fails, the failure is treated as transient. The one
            // exception is when the native probe confirms there is no TPM; the platform key is
            // then treated as absent and not tried again during creation.
            if (!TryKeyExists(PlatformProvider, out platformExists, out platformReason))
            {
                string adoReason;
                if (!TryConfirmNoTpmForSoftwareKeyCreation(out adoReason))
                {
                    reason = "TPM 设备密钥提供程序暂时不可用：" + platformReason
                        + (string.IsNullOrWhiteSpace(adoReason) ? string.Empty : "；" + adoReason);
                    SaOfflineAuthBlackBox.Record(
                        SaBinaryBlackBoxLog.Level.Warn,
                        "DeviceKey.PlatformProviderUnavailable",
                        "DeviceKeyVault",
                        "transient_tpm_provider",
                        "resolve-provider",
                        reason,
                        false,
                        new object[] { "providerName", PlatformProvider.Provider });
                    return false;
                }
                platformSoftwareFallbackConfirmed = true;
                platformExists = false;
            }
            // An existing TPM key takes priority over an existing software key.
            if (platformExists)
            {
                provider = PlatformProvider;
                return true;
            }
            bool softwareExists;
            string softwareReason;
            if (!TryKeyExists(SoftwareProvider, out softwareExists, out softwareReason))
            {
                reason = "软件设备密钥提供程序暂时不可用：" + softwareReason;
                SaOfflineAuthBlackBox.Record(
                    SaBinaryBlackBoxLog.Level.Warn,
                    "DeviceKey.SoftwareProviderUnavailable",
                    "DeviceKeyVault",
                    "transient_cng_provider",
                    "resolve-provider",
                    reason,
                    false,
                    new object[] { "providerName", SoftwareProvider.Provider });
                return false;
            }
            // An existing software key is used when there is no platform key, or when the platform
            // probe failed but TPM absence was confirmed. The choice is logged at Warn level.
            if (softwareExists)
            {
                provider = SoftwareProvider;
                SaOfflineAuthBlackBox.Record(
                    SaBinaryBlackBoxLog.Level.Warn,
                    "DeviceKey.ProviderSelected",
                    "DeviceKeyVault",
                    "software_provider_existing",
                    "resolve-provider",
                    "existing software key provider selected",
                    false,
                    new object[] { "providerName", SoftwareProvider.Provider, "source", "existing-software" });
                return true;
            }
            // Without allowCreate, resolution stops here, so the warmup, TryGetExisting and
            // TrySign never create keys.
            if (!allowCreate)
            {
                reason = "设备密钥不存在";
                SaOfflineAuthBlackBox.Record(
                    SaBinaryBlackBoxLog.Level.Warn,
                    "DeviceKey.Missing",
                    "DeviceKeyVault",
                    "key_missing",
                    "resolve-provider",
                    reason,
                    false,
                    new object[0]);
                return false;
            }

            string platformCreateReason = null;
            if (!platformSoftwareFallbackConfirmed)
            {
                if (TryCreateKey(PlatformProvider, out platformCreateReason))
                {
                    provider = PlatformProvider;
                    return true;
                }
                string adoReason;
                // After a failed TPM creation, a software key is made only if TPM absence is
                // confirmed. A machine that has a TPM but failed to create a key ends up with no
                // key.
                if (!TryConfirmNoTpmForSoftwareKeyCreation(out adoReason))
                {
                    reason = (platformCreateReason ?? "TPM key create failed")
                        + "; refusing software-key fallback because TPM absence was not confirmed"
                        + (string.IsNullOrWhiteSpace(adoReason) ? string.Empty : ": " + adoReason);
                    return false;
                }
                platformSoftwareFallbackConfirmed = true;
            }
            string softwareCreateReason;
            if (TryCreateKey(SoftwareProvider, out softwareCreateReason))
            {
                provider = SoftwareProvider;
                return true;
            }
            // Example: TPM absence confirmed during the probe, then a failed software create,
            // gives "TPM absent; <software error>".
            reason = (platformCreateReason ?? (platformSoftwareFallbackConfirmed ? "TPM absent" : "TPM key create failed"))
                + "; " + (softwareCreateReason ?? "software key create failed");
            return false;
        }

        /// <summary>
        /// Maps the cached ProviderName back to one of the two static provider instances, ignoring
        /// case. Any other or missing name means there is no cached provider.
        /// </summary>
        private static bool TryGetCachedProvider(out CngProvider provider)
        {
            provider = null;
            string providerName = null;
            lock (Sync)
            {
                if (_cached != null) providerName = _cached.ProviderName;
            }
            if (string.Equals(providerName, PlatformProvider.Provider, StringComparison.OrdinalIgnoreCase))
            {
                provider = PlatformProvider;
                return true;
            }
            if (string.Equals(providerName, SoftwareProvider.Provider, StringComparison.OrdinalIgnoreCase))
            {
                provider = SoftwareProvider;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The return value says whether the probe worked, and exists says whether the key is
        /// present. That lets callers tell "could not tell" apart from "absent". Platform probes go
        /// through SaDeviceKeyBroker, and a timeout is logged under its own event name.
        /// </summary>
        private static bool TryKeyExists(CngProvider provider, out bool exists, out string reason)
        {
            exists = false;
            reason = null;
            if (IsPlatformProvider(provider))
            {
                bool timedOut;
                if (SaDeviceKeyBroker.TryPlatformKeyExists(KeyName, out exists, out timedOut, out reason)) return true;
                SaOfflineAuthBlackBox.Record(
                    SaBinaryBlackBoxLog.Level.Warn,
                    timedOut ? "DeviceKey.PlatformExistsTimeout" : "DeviceKey.PlatformExistsFailed",
                    "DeviceKeyVault",
                    timedOut ? "isolated_tpm_timeout" : "transient_cng_or_tpm",
                    "key-exists-probe",
                    reason,
                    false,
                    new object[] { "providerName", PlatformProvider.Provider });
                return false;
            }
            try { exists = CngKey.Exists(KeyName, provider); return true; }
            catch (Exception ex)
            {
                reason = ex.Message;
                SaOfflineAuthBlackBox.RecordException(
                    SaBinaryBlackBoxLog.Level.Warn,
                    "DeviceKey.ExistsProbeException",
                    "DeviceKeyVault",
                    "transient_cng_provider",
                    "key-exists-probe",
                    reason,
                    ex,
                    false,
                    "providerName", provider == null ? string.Empty : provider.Provider);
                return false;
            }
        }

        /// <summary>
        /// Reads the EccPublicBlob and builds the identity as SHA-256 over the UTF-8 prefix
        /// followed by the blob, so the same public key always yields the same IDs. It throws on
        /// any read failure. The returned info owns a private copy of the blob, and the temporary
        /// buffers are wiped.
        /// </summary>
        private static DeviceKeyInfo ReadKeyInfo(CngProvider provider)
        {
            byte[] publicBlob = null;
            try
            {
                if (IsPlatformProvider(provider))
                {
                    bool timedOut;
                    string reason;
                    if (!SaDeviceKeyBroker.TryReadPlatformPublicBlob(KeyName, out publicBlob, out timedOut, out reason)
                        || publicBlob == null || publicBlob.Length == 0)
                    {
                        // A missing or empty blob counts as a failure even when the broker call
                        // reports success.
                        throw new CryptographicException((timedOut ? "TPM 平台密钥读取超时：" : "TPM 平台密钥读取失败：") + (reason ?? "unknown"));
                    }
                }
                else
                {
                    using (CngKey key = CngKey.Open(KeyName, provider))
                        publicBlob = key.Export(CngKeyBlobFormat.EccPublicBlob);
                }
                byte[] digest = Sha256(Combine(Encoding.UTF8.GetBytes("RalriTro.DeviceKey.v2|"), publicBlob));
                try
                {
                    // The 32-byte digest gives 44 Base64 characters and 64 lowercase hex
                    // characters. Virtualized is evaluated on each read, not cached separately.
                    return new DeviceKeyInfo
                    {
                        DeviceIdB64 = Convert.ToBase64String(digest),
                        KeyIdHex = Hex(digest),
                        ProviderName = provider.Provider,
                        HardwareBacked = IsPlatformProvider(provider),
                        Virtualized = IsVirtualMachineLikely(),
                        PublicBlob = (byte[])publicBlob.Clone()
                    };
                }
                finally
                {
                    Array.Clear(digest, 0, digest.Length);
                }
            }
            finally
            {
                if (publicBlob != null) Array.Clear(publicBlob, 0, publicBlob.Length);
            }
        }

        /// <summary>
        /// A signing call counts only if it returns a non-empty signature. A null data argument is
        /// signed as an empty array. The software path uses ECDSA with SHA-256 over the key opened
        /// by name.
        /// </summary>
        private static bool TrySignWithProvider(CngProvider provider, byte[] data, out byte[] signature, out string reason)
        {
            signature = null;
            reason = null;
            if (IsPlatformProvider(provider))
            {
                bool timedOut;
                if (SaDeviceKeyBroker.TrySignPlatform(KeyName, data ?? new byte[0], out signature, out timedOut, out reason))
                    return signature != null && signature.Length > 0;
                // A timeout is given its own prefixed reason; other broker failures keep the
                // broker's reason unchanged.
                if (timedOut) reason = "TPM 平台密钥签名超时，隔离进程已终止：" + (reason ?? "unknown");
                return false;
            }
            try
            {
                using (CngKey key = CngKey.Open(KeyName, provider))
                using (ECDsaCng ecdsa = new ECDsaCng(key))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    signature = ecdsa.SignData(data ?? new byte[0]);
                    return signature != null && signature.Length > 0;
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Creates the KeyName key in the given provider. The platform provider goes through
        /// SaDeviceKeyBroker; a software key is P-256, usable only for signing, and its private
        /// part is non-exportable.
        /// </summary>
        private static bool TryCreateKey(CngProvider provider, out string reason)
        {
            reason = null;
            if (IsPlatformProvider(provider))
            {
                bool timedOut;
                bool created = SaDeviceKeyBroker.TryCreatePlatformKey(KeyName, out timedOut, out reason);
                if (!created && timedOut) reason = "TPM 平台密钥创建超时，隔离进程已终止：" + (reason ?? "unknown");
                return created;
            }
            try
            {
                CngKeyCreationParameters parameters = new CngKeyCreationParameters
                {
                    Provider = provider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing
                };
                // The key is named and therefore persisted, so disposing the returned handle at
                // once leaves it in the store for later CngKey.Open calls.
                using (CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, parameters)) { }
                return true;
            }
            catch (Exception ex)
            {
                reason = provider.Provider + ": " + ex.Message;
                return false;
            }
        }

        private static bool IsPlatformProvider(CngProvider provider)
        {
            return provider != null && string.Equals(provider.Provider, PlatformProvider.Provider, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when the embedded native probe confirms that no TPM is present. Any
        /// load failure, probe failure, timeout or exception returns false, which blocks creating a
        /// software key.
        /// </summary>
        private static bool TryConfirmNoTpmForSoftwareKeyCreation(out string reason)
        {
            reason = null;
            try
            {
                string dllPath;
                string loadReason;
                if (!SaEmbeddedNativeLoader.TryEnsureLoaded(out dllPath, out loadReason))
                {
                    reason = loadReason ?? "ZentaTia unavailable while confirming TPM absence";
                    return false;
                }
                byte[] encryptedIdentity;
                uint probeFlags;
                int nativeStatus;
                bool timedOut;
                string probeReason;
                bool helperReturned = SaDeviceProbeBroker.TryProbeDeviceBinding(
                    dllPath,
                    SaEmbeddedNativeLoader.ResourceHash,
                    out encryptedIdentity,
                    out probeFlags,
                    out nativeStatus,
                    out timedOut,
                    out probeReason);
                try
                {
                    // A probe that returned without timing out but with status 20 is accepted only
                    // when IsVirtualMachineLikely also reports a VM; every other non-zero status
                    // is a failure.
                    if (!helperReturned || timedOut || nativeStatus != 0)
                    {
                        if (helperReturned && !timedOut && nativeStatus == 20 && IsVirtualMachineLikely())
                            return true;
                        reason = probeReason ?? ("ZentaTia TPM presence probe failed, rc=" + nativeStatus);
                        return false;
                    }
                    // Example: flags 0x2 confirm absence and return true. Flags 0x3 (available and
                    // absent both set) or 0x0 are refused.
                    bool available = (probeFlags & 0x00000001u) != 0u;
                    bool noTpmConfirmed = (probeFlags & 0x00000002u) != 0u;
                    if (noTpmConfirmed && !available) return true;
                    reason = "ZentaTia did not confirm a no-TPM device; software key fallback is blocked.";
                    return false;
                }
                finally
                {
                    // The identity bytes are not used here and are wiped on every path.
                    if (encryptedIdentity != null)
                        Array.Clear(encryptedIdentity, 0, encryptedIdentity.Length);
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fills the cache from an existing key in the background so that later UI-thread calls can
        /// get it through TryEnter. The CompareExchange lets only the first caller queue work. The
        /// cache is written only if still empty, errors are swallowed without recording a failure,
        /// and the flag is always reset so a later call can try again.
        /// </summary>
        private static void BeginBackgroundExistingWarmup()
        {
            if (Interlocked.CompareExchange(ref _existingWarmupQueued, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                DeviceKeyInfo info = null;
                try
                {
                    CngProvider provider;
                    string reason;
                    if (TryResolveProvider(false, out provider, out reason) && provider != null)
                    {
                        info = ReadKeyInfo(provider);
                        if (info != null) lock (Sync)
                        {
                            if (_cached == null)
                            {
                                _cached = Clone(info);
                                _attempted = true;
                                _cachedReason = null;
                                _lastFailureUtcTicks = 0L;
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    if (info != null && info.PublicBlob != null) Array.Clear(info.PublicBlob, 0, info.PublicBlob.Length);
                    Interlocked.Exchange(ref _existingWarmupQueued, 0);
                }
            });
        }

        /// <summary>
        /// Treats the caller as a UI thread when it is STA and Application.MessageLoop reports a
        /// running message loop on it. If either check throws, the thread counts as a worker, and
        /// the blocking paths are used.
        /// </summary>
        private static bool IsLikelyWinFormsUiThread()
        {
            try
            {
                return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA && Application.MessageLoop;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads four BIOS description values from the registry, joins them, lowercases the result
        /// and looks for any of a fixed list of hypervisor marker substrings. A missing key,
        /// missing values or an exception all give false.
        /// </summary>
        private static bool IsVirtualMachineLikely()
        {
            try
            {
                string probe = string.Empty;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    if (key != null)
                        probe = Join(key.GetValue("SystemManufacturer"), key.GetValue("SystemProductName"),
                            key.GetValue("BIOSVendor"), key.GetValue("BaseBoardManufacturer"));
                }
                string probe_l = (probe ?? string.Empty).ToLowerInvariant();
                string[] markers = new[] { "vmware", "virtualbox", "virtual machine", "qemu", "kvm", "xen", "parallels", "bochs", "bhyve", "innotek" };
                for (int i = 0; i < markers.Length; i++) if (probe_l.IndexOf(markers[i], StringComparison.Ordinal) >= 0) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Null values become empty segments but their separators remain, so (A, null, B) gives
        /// "A||B".
        /// </summary>
        private static string Join(params object[] values)
        {
            StringBuilder sb = new StringBuilder();
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (i > 0) sb.Append('|');
                    if (values[i] != null) sb.Append(values[i].ToString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deep copy: the blob array is duplicated and the immutable strings are shared, so
        /// clearing either copy's blob leaves the other intact. A null input returns null.
        /// </summary>
        private static DeviceKeyInfo Clone(DeviceKeyInfo value)
        {
            if (value == null) return null;
            return new DeviceKeyInfo
            {
                DeviceIdB64 = value.DeviceIdB64,
                KeyIdHex = value.KeyIdHex,
                ProviderName = value.ProviderName,
                HardwareBacked = value.HardwareBacked,
                Virtualized = value.Virtualized,
                PublicBlob = value.PublicBlob == null ? null : (byte[])value.PublicBlob.Clone()
            };
        }

        /// <summary>
        /// Null inputs count as empty, so Combine(x, null) returns a copy of x.
        /// </summary>
        private static byte[] Combine(byte[] a, byte[] b)
        {
            a = a ?? new byte[0]; b = b ?? new byte[0];
            byte[] result = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, result, 0, a.Length);
            Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
            return result;
        }

        private static byte[] Sha256(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(bytes ?? new byte[0]);
        }

        /// <summary>
        /// Two lowercase hex digits per byte, and an empty string for null: {0x0A, 0xFF} gives
        /// "0aff".
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder((bytes == null ? 0 : bytes.Length) * 2);
            if (bytes != null) for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
