/*
 * Ties a locally verified license to this Windows user's device key through an encrypted, signed
 * binding record, and checks license public keys against pinned fingerprints. Writing builds a
 * BindingState, signs its canonical text with the device key, encodes the fields as base64
 * key=value lines, encrypts them with DPAPI using entropy hashed from the key id, and swaps the
 * file in atomically. Reading reverses these steps, trying each existing key id until one
 * decrypts. Verification compares the stored key, device, account, root hash and generation with
 * current values, then rechecks the signature and logs each failure. SaLicenseTrustAnchor treats
 * the record's root hash as one accepted fingerprint.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using MissionPlanner;
using MissionPlanner.Controls;
using MissionPlanner.Controls.PreFlight;
using MissionPlanner.Plugin;
using MissionPlanner.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Deb = System.Diagnostics.Debug;
using GMap.NET.WindowsForms.ToolTips;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace RotateWaypointsPlugin1
{
    // ===================== SaDeviceBindingGuard =====================
    // 安全等级：操作电脑绑定。
    // 本类用当前 Windows 用户的 DPAPI 保存 device-binding.bin，
    // 使同一个授权 token 无法直接复制到其他电脑继续使用。
    internal static class SaDeviceBindingGuard
    {
        /// <summary>
        /// Written as version= and included in the signed canonical text. The verify paths reject a
        /// record with any other version; a lower positive version asks the user to log in online
        /// once to rebuild it.
        /// </summary>
        private const int FormatVersion = 3;

        /// <summary>
        /// In-memory form of one binding record. Every field except SignatureB64 goes into
        /// BuildCanonical, so changing any of them after signing makes signature verification fail.
        /// </summary>
        private sealed class BindingState
        {
            public int Version;
            /// <summary>
            /// Hex id of the device key that signed the record; verification compares it with the
            /// id of the key it opens now.
            /// </summary>
            public string KeyId;
            public string DeviceId;
            /// <summary>
            /// Stored trimmed; verification compares it with the current account uid
            /// case-insensitively.
            /// </summary>
            public string AccountUid;
            /// <summary>
            /// Lowercase hex SHA-256 of the decoded license public key, as produced by
            /// TryComputeCanonicalPublicKeyHash.
            /// </summary>
            public string ServerRootHash;
            /// <summary>
            /// Clamped to at least 0 when written; a stored 0 disables the generation check in
            /// TryVerifyCurrentAuthorization.
            /// </summary>
            public long AuthorizationGeneration;
            /// <summary>
            /// Set from DateTime.UtcNow ticks and covered by the signature, but nothing here checks
            /// the record's age.
            /// </summary>
            public long UpdatedUtcTicks;
            /// <summary>
            /// Base64 of the device-key signature over BuildCanonical's text; WriteState
            /// base64-encodes this string a second time.
            /// </summary>
            public string SignatureB64;
        }

        /// <summary>
        /// Serializes WriteState and TryReadState within this process, so a read cannot interleave
        /// with a write from another thread; a lock like this has no effect across processes.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Per-user path under the local application data folder; AtomicWrite creates the directory
        /// on the first write.
        /// </summary>
        private static string StatePath
        {
            get
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(dir, "RalriTro", "MissionPlanner", "SecurityV2", "device-binding.bin");
            }
        }

        /// <summary>
        /// WriteState passes true, which calls the vault method that may supply a newly created key
        /// id. With false, only an already existing key id is asked for.
        /// </summary>
        private static byte[] GetStateEntropy(bool allowKeyCreate)
        {
            string keyId = allowKeyCreate
                ? ZentaTia.Protect.SaDeviceKeyVault.GetKeyIdHexOrEmpty()
                : ZentaTia.Protect.SaDeviceKeyVault.GetExistingKeyIdHexOrEmpty();
            return GetStateEntropyForKeyId(keyId);
        }

        /// <summary>
        /// The entropy is SHA-256 of a fixed prefix plus the key id, so a ciphertext decrypts only
        /// when the same key id is supplied again. A blank id throws instead of yielding entropy.
        /// </summary>
        private static byte[] GetStateEntropyForKeyId(string keyId)
        {
            if (string.IsNullOrWhiteSpace(keyId))
                throw new CryptographicException("本机设备完整性密钥暂时不可用");

            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes("RalriTro.DeviceBinding.v2|" + keyId));
            }
        }

        /// <summary>
        /// Decrypts a record without knowing which device key wrote it, by turning each existing
        /// key id into entropy and trying DPAPI with it. Returns false with a reason when no ids
        /// can be listed, when none decrypts, or when the matching id cannot be pinned.
        /// </summary>
        private static bool TryUnprotectState(byte[] cipher, out byte[] plain, out string reason)
        {
            plain = null;
            reason = null;

            string[] ids;
            string idError;
            if (!ZentaTia.Protect.SaDeviceKeyVault.TryGetExistingKeyIds(out ids, out idError) || ids == null || ids.Length == 0)
            {
                reason = idError ?? "本机设备完整性密钥暂时不可用";
                SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Warn, "Binding.KeyCandidatesUnavailable", "DeviceBinding", "transient_cng_or_tpm", "enumerate-existing-key-ids", reason);
                return false;
            }

            string lastError = null;
            // A wrong key id makes Unprotect throw, and the catch keeps only that message before
            // moving on. For example, with three ids where the second matches, the first throws,
            // the second decrypts, and the method returns true.
            for (int i = 0; i < ids.Length; i++)
            {
                byte[] entropy = null;
                try
                {
                    entropy = GetStateEntropyForKeyId(ids[i]);
                    plain = ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser);

                    string pinError;
                    // After a successful decrypt the matching key id is pinned with the vault. If
                    // pinning fails, the decrypted bytes are wiped and the record is treated as
                    // unreadable.
                    if (!ZentaTia.Protect.SaDeviceKeyVault.TryPinExistingKeyId(ids[i], out pinError))
                    {
                        if (plain != null) Array.Clear(plain, 0, plain.Length);
                        plain = null;
                        reason = "设备绑定密文对应的本机密钥暂时无法固定：" + (pinError ?? "unknown");
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    plain = null;
                }
                finally
                {
                    // The finally runs on every exit, including both returns above, so the entropy
                    // is cleared whether or not the attempt succeeded.
                    if (entropy != null) Array.Clear(entropy, 0, entropy.Length);
                }
            }

            // Reached only when every candidate threw; lastError holds the message from the last
            // one.
            reason = "现有设备密钥均无法解密设备绑定状态" + (string.IsNullOrWhiteSpace(lastError) ? string.Empty : "：" + lastError);
            SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Error, "Binding.DpapiUnprotectFailed", "DeviceBinding", "transient_dpapi_or_key_selection", "unprotect-binding-state", reason, false, "candidateCount", ids == null ? 0 : ids.Length);
            return false;
        }

        // 当前电脑/账号设备绑定的尝试型刷新：
        // 本机授权验证通过后，重新签名并重写绑定记录。
        internal static bool TryEstablishOrRefreshCurrentAuthorization(out string reason)
        {
            reason = null;
            try
            {
                // Inputs come from the application base directory in this order: the device id,
                // then the license and public-key files, then the local license, which is accepted
                // even if expired. Each step's failure reason is passed out unchanged.
                string root = AppDomain.CurrentDomain.BaseDirectory;
                string deviceId;
                if (!ZentaTia.Protect.SaDeviceIdentity.TryGetDeviceB64(root, out deviceId, out reason))
                    return false;

                string publicKeyPem, canonicalPublicKey;
                if (!SaLicenseClient.TryReadTrustedLicensePair(
                        Path.Combine(root, "sa.license.json"),
                        Path.Combine(root, "sa_license_public.pem"),
                        out publicKeyPem,
                        out canonicalPublicKey,
                        out reason))
                {
                    return false;
                }

                ZentaTia.Protect.SaLicenseVerifier.LicenseInfo info;
                if (!ZentaTia.Protect.SaLicenseVerifier.TryVerifyLocalLicenseAllowExpiredForOffline(root, deviceId, out info, out reason) || info == null)
                {
                    return false;
                }

                // canonicalPublicKey is the key text whose fingerprint is stored in the record as
                // the root hash.
                return TryEstablishOrRefresh(info, canonicalPublicKey, deviceId, out reason);
            }
            catch (Exception ex)
            {
                // Any exception from the helpers becomes a false result, with the exception
                // message as the reason.
                reason = ex.Message;
                return false;
            }
        }

        internal static bool TryEstablishOrRefresh(
            ZentaTia.Protect.SaLicenseVerifier.LicenseInfo info,
            string publicKeyPem,
            string deviceId,
            out string reason)
        {
            reason = null;
            // A uid and a device id are required before anything is created or signed.
            if (info == null || string.IsNullOrWhiteSpace(info.Uid) || string.IsNullOrWhiteSpace(deviceId))
            {
                reason = "设备绑定材料不完整";
                return false;
            }

            ZentaTia.Protect.SaDeviceKeyVault.DeviceKeyInfo key;
            // Creates the device key if it does not exist yet, so this path, unlike verification,
            // can set up a fresh computer.
            if (!ZentaTia.Protect.SaDeviceKeyVault.TryGetOrCreate(out key, out reason) || key == null)
                return false;

            // 设备绑定状态记录的是授权公钥的规范化指纹。
            // 任何验证失败都不会写入/刷新绑定记录。
            if (string.IsNullOrWhiteSpace(key.KeyIdHex))
            {
                reason = "本机完整性签名密钥标识为空";
                return false;
            }

            string publicKeyHash;
            // The root fingerprint is computed from the supplied key text; key text that does not
            // base64-decode stops the write.
            if (!SaLicenseTrustAnchor.TryComputeCanonicalPublicKeyHash(publicKeyPem, out publicKeyHash, out reason))
                return false;

            // The uid is trimmed here, and BuildCanonical lowercases it for signing, so the
            // signature does not depend on its case.
            var state = new BindingState
            {
                Version = FormatVersion,
                KeyId = key.KeyIdHex ?? string.Empty,
                DeviceId = deviceId,
                AccountUid = info.Uid.Trim(),
                ServerRootHash = publicKeyHash,
                AuthorizationGeneration = Math.Max(0, info.AuthorizationGeneration),
                UpdatedUtcTicks = DateTime.UtcNow.Ticks
            };

            byte[] canonical = Encoding.UTF8.GetBytes(BuildCanonical(state));
            byte[] signature;
            string signReason;
            // Signs exactly the UTF-8 bytes that verification later rebuilds from the stored
            // fields. If signing fails, nothing is written.
            if (!ZentaTia.Protect.SaDeviceKeyVault.TrySign(canonical, out signature, out signReason))
            {
                Array.Clear(canonical, 0, canonical.Length);
                reason = signReason;
                return false;
            }

            try
            {
                // SignatureB64 is set only after signing because it is not part of the canonical
                // text.
                state.SignatureB64 = Convert.ToBase64String(signature);
                // WriteState can throw IOException after five failed attempts. The finally still
                // wipes the buffers, and the exception reaches the caller.
                WriteState(state);
                SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Info, "Binding.StateEstablished", "DeviceBinding", "recovered_or_refreshed", "write-binding-state", "device binding auxiliary state established/refreshed", true, "authGen", state.AuthorizationGeneration, "providerName", key.ProviderName ?? string.Empty, "hardwareBacked", key.HardwareBacked);
                return true;
            }
            finally
            {
                Array.Clear(canonical, 0, canonical.Length);
                if (signature != null) Array.Clear(signature, 0, signature.Length);
                // The key's public blob is wiped once the record is written; key is not used again
                // in this method.
                if (key.PublicBlob != null) Array.Clear(key.PublicBlob, 0, key.PublicBlob.Length);
            }
        }

        // 当前设备绑定辅助校验。
        // 返回 false 时不会写文件；任何失败都只报告，tamper 始终为 false。
        internal static bool TryVerifyCurrentAuthorization(
            ZentaTia.Protect.SaLicenseVerifier.LicenseInfo info,
            string publicKeyPem,
            string deviceId,
            out string reason,
            out bool tamper)
        {
            reason = null;
            tamper = false;

            try
            {
                // Checks run in this order: read and decrypt the record, open the existing key,
                // then compare version, identity, root hash and generation, and finally verify the
                // signature. The first failure returns false with its reason.
                BindingState state;
                if (!TryReadState(out state, out reason))
                {
                    // TryReadState reports a missing file with exactly this marker; here it is
                    // turned into a message asking the user to log in online once.
                    if (string.Equals(reason, "BINDING_STATE_MISSING", StringComparison.Ordinal))
                    {
                        reason = "本机尚未建立不可复制的设备密钥绑定。升级安全版后必须联网登录一次完成绑定。";
                        SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Warn, "Binding.StateMissing", "DeviceBinding", "auxiliary_state_missing", "read-binding-state", reason);
                        return false;
                    }

                    // DPAPI/文件系统读取失败不能伪装为密钥或授权篡改，只报告。
                    SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Warn, "Binding.StateReadTransient", "DeviceBinding", "transient_dpapi_or_filesystem", "read-binding-state", reason);
                    tamper = false;
                    return false;
                }

                ZentaTia.Protect.SaDeviceKeyVault.DeviceKeyInfo key;
                string keyError;
                // Calls TryGetExisting rather than TryGetOrCreate, so verification never creates a
                // device key.
                if (!ZentaTia.Protect.SaDeviceKeyVault.TryGetExisting(out key, out keyError) || key == null)
                {
                    // 不能打开 CNG 私钥句柄不能推出授权被篡改。
                    reason = "当前电脑暂时无法打开设备私钥：" + keyError;
                    SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Warn, "Binding.DeviceKeyUnavailable", "DeviceBinding", "transient_cng_or_tpm", "open-existing-device-key", reason);
                    tamper = false;
                    return false;
                }

                if (state.Version != FormatVersion)
                {
                    // Versions 1 and 2 ask for online re-binding. A version of 0, which is what an
                    // unparsable value becomes, or any version above 3 is reported as invalid.
                    reason = state.Version > 0 && state.Version < FormatVersion
                        ? "本机设备绑定格式已升级，必须联网登录一次重新建立安全绑定。"
                        : "本机设备绑定格式无效";
                    tamper = false;
                    if (key.PublicBlob != null) Array.Clear(key.PublicBlob, 0, key.PublicBlob.Length);
                    return false;
                }
                // The key id and device id must match byte for byte, while the uid is compared
                // case-insensitively, in line with the lowercased uid in the signed text. A null
                // info also lands in this branch, so info is non-null after it.
                if (!FixedEquals(state.KeyId, key.KeyIdHex) ||
                    !FixedEquals(state.DeviceId, deviceId) ||
                    info == null ||
                    !string.Equals(state.AccountUid ?? string.Empty, info.Uid ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "设备密钥绑定记录与当前电脑/账号不一致，需要重新建立本机辅助绑定";
                    SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Error, "Binding.AuxiliaryMismatch", "DeviceBinding", "auxiliary_binding_mismatch", "compare-binding-state", reason, false, "keyMatch", FixedEquals(state.KeyId, key.KeyIdHex), "devMatch", FixedEquals(state.DeviceId, deviceId), "accountMatch", info != null && string.Equals(state.AccountUid ?? string.Empty, info.Uid ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                    tamper = false;
                    return false;
                }

                string publicKeyHash;
                if (!SaLicenseTrustAnchor.TryComputeCanonicalPublicKeyHash(publicKeyPem, out publicKeyHash, out reason))
                {
                    tamper = false;
                    return false;
                }

                // This class's FixedEquals is case-sensitive. Both sides come from the same
                // lowercase Hex helper, so the same key yields equal strings.
                if (!FixedEquals(state.ServerRootHash, publicKeyHash))
                {
                    reason = "服务器授权根公钥与本机辅助绑定记录不一致，需要重新建立本机绑定";
                    SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Warn, "Binding.RootHashMismatch", "DeviceBinding", "auxiliary_binding_mismatch", "compare-root-hash", reason);
                    tamper = false;
                    return false;
                }

                // Fails only when the current generation is lower than the bound one; an equal or
                // higher generation passes, and a 0 on either side skips the check. Example: bound
                // 5 with current 4 fails, while bound 5 with current 6 passes.
                if (state.AuthorizationGeneration > 0 &&
                    info.AuthorizationGeneration > 0 &&
                    info.AuthorizationGeneration < state.AuthorizationGeneration)
                {
                    reason = "本机辅助设备绑定记录与当前授权代际不一致，需要重新复核";
                    SaOfflineAuthBlackBox.Record(SaBinaryBlackBoxLog.Level.Warn, "Binding.GenerationMismatch", "DeviceBinding", "auxiliary_generation_mismatch", "compare-auth-generation", reason, false, "boundAuthGen", state.AuthorizationGeneration, "currentAuthGen", info.AuthorizationGeneration);
                    tamper = false;
                    return false;
                }

                byte[] signature;
                try
                {
                    // Malformed base64 is reported as signature corruption. An empty value decodes
                    // to an empty array and is left for signature verification to reject or
                    // accept.
                    signature = Convert.FromBase64String(state.SignatureB64 ?? string.Empty);
                }
                catch (Exception ex)
                {
                    reason = "设备绑定签名格式损坏";
                    SaOfflineAuthBlackBox.RecordException(SaBinaryBlackBoxLog.Level.Warn, "Binding.SignatureEncodingInvalid", "DeviceBinding", "auxiliary_signature_corruption_recoverable", "decode-binding-signature", reason, ex, false);
                    tamper = false;
                    return false;
                }

                // Rebuilds the canonical text from the decrypted fields; any changed field,
                // including the updated ticks, makes it differ from the bytes that were signed.
                byte[] canonical = Encoding.UTF8.GetBytes(BuildCanonical(state));
                try
                {
                    bool signatureMismatch;
                    // signatureMismatch separates a real mismatch, logged as an error, from a
                    // provider failure, logged as a warning; both return false.
                    if (!ZentaTia.Protect.SaDeviceKeyVault.TryVerifySignature(canonical, signature, out reason, out signatureMismatch))
                    {
                        // 签名不匹配只报告，不写新文件；用户需重新登录一次建立绑定。
                        SaOfflineAuthBlackBox.Record(signatureMismatch ? SaBinaryBlackBoxLog.Level.Error : SaBinaryBlackBoxLog.Level.Warn, signatureMismatch ? "Binding.SignatureMismatchRecoverable" : "Binding.SignatureVerifyTransient", "DeviceBinding", signatureMismatch ? "auxiliary_signature_mismatch_recoverable" : "transient_cng_or_provider", "verify-binding-signature", reason);
                        tamper = false;
                        return false;
                    }
                }
                finally
                {
                    Array.Clear(canonical, 0, canonical.Length);
                    Array.Clear(signature, 0, signature.Length);
                    if (key.PublicBlob != null) Array.Clear(key.PublicBlob, 0, key.PublicBlob.Length);
                }

                // Reaching this point means the record, key, account, root hash, generation and
                // signature all agree.
                return true;
            }
            catch (Exception ex)
            {
                // 未知异常不能假定授权文件被篡改，只报告。
                reason = ex.Message;
                SaOfflineAuthBlackBox.RecordException(SaBinaryBlackBoxLog.Level.Warn, "Binding.VerifyException", "DeviceBinding", "transient_environment", "verify-current-authorization", reason, ex, false);
                tamper = false;
                return false;
            }
        }

        /// <summary>
        /// Returns the stored device id only after the record decrypts, has the current version and
        /// its signature verifies. It does not compare the id with the current device, account or
        /// root; any failure or exception leaves deviceId null.
        /// </summary>
        internal static bool TryGetVerifiedBoundDeviceId(out string deviceId)
        {
            deviceId = null;
            try
            {
                BindingState state;
                string reason;
                if (!TryReadState(out state, out reason) || state == null || state.Version != FormatVersion || string.IsNullOrWhiteSpace(state.DeviceId))
                    return false;

                byte[] signature = null;
                byte[] canonical = null;
                try
                {
                    signature = Convert.FromBase64String(state.SignatureB64 ?? string.Empty);
                    canonical = Encoding.UTF8.GetBytes(BuildCanonical(state));
                    bool mismatch;
                    if (!ZentaTia.Protect.SaDeviceKeyVault.TryVerifySignature(canonical, signature, out reason, out mismatch))
                        return false;
                    deviceId = state.DeviceId;
                    return true;
                }
                finally
                {
                    if (signature != null) Array.Clear(signature, 0, signature.Length);
                    if (canonical != null) Array.Clear(canonical, 0, canonical.Length);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports only whether the file is present; decryption and signature are not checked.
        /// </summary>
        internal static bool BindingStateExists()
        {
            try { return File.Exists(StatePath); }
            catch { return false; }
        }

        /// <summary>
        /// Every string field is base64-encoded so that values containing '=' or newlines cannot
        /// break the line format, and numbers are written as decimal. The whole text is then
        /// encrypted with DPAPI for the current user.
        /// </summary>
        private static void WriteState(BindingState state)
        {
            lock (Sync)
            {
                string text =
                    "version=" + state.Version + "\n" +
                    "keyid=" + B64(state.KeyId) + "\n" +
                    "device=" + B64(state.DeviceId) + "\n" +
                    "uid=" + B64(state.AccountUid) + "\n" +
                    "root=" + B64(state.ServerRootHash) + "\n" +
                    "authgen=" + state.AuthorizationGeneration + "\n" +
                    "updated=" + state.UpdatedUtcTicks + "\n" +
                    "sig=" + B64(state.SignatureB64) + "\n";

                byte[] bytes = Encoding.UTF8.GetBytes(text);
                byte[] cipher = null;
                try
                {
                    // Passing true uses a key id the vault may have just created; on read, that id
                    // must appear among the existing ids for decryption to succeed.
                    cipher = ProtectedData.Protect(bytes, GetStateEntropy(true), DataProtectionScope.CurrentUser);
                    // The plaintext and ciphertext buffers are wiped in the finally even when
                    // AtomicWrite throws.
                    AtomicWrite(StatePath, cipher);
                }
                finally
                {
                    Array.Clear(bytes, 0, bytes.Length);
                    if (cipher != null) Array.Clear(cipher, 0, cipher.Length);
                }
            }
        }

        /// <summary>
        /// Any failure after the existence check, such as a read error, no decrypting key or a pin
        /// failure, is caught and reported with a prefixed reason. Only a missing file returns the
        /// bare marker that callers test for.
        /// </summary>
        private static bool TryReadState(out BindingState state, out string reason)
        {
            state = null;
            reason = null;

            lock (Sync)
            {
                try
                {
                    if (!File.Exists(StatePath))
                    {
                        reason = "BINDING_STATE_MISSING";
                        return false;
                    }

                    byte[] cipher = File.ReadAllBytes(StatePath);
                    byte[] plain = null;
                    try
                    {
                        string dpapiReason;
                        if (!TryUnprotectState(cipher, out plain, out dpapiReason) || plain == null)
                            throw new CryptographicException(dpapiReason ?? "设备绑定状态暂时无法解密");

                        // Missing or unparsable fields become empty strings or 0 rather than
                        // throwing, so a damaged record fails later, at the version or signature
                        // check.
                        var map = ParseLines(Encoding.UTF8.GetString(plain));
                        state = new BindingState
                        {
                            Version = ParseInt(Get(map, "version")),
                            KeyId = UB64(Get(map, "keyid")),
                            DeviceId = UB64(Get(map, "device")),
                            AccountUid = UB64(Get(map, "uid")),
                            ServerRootHash = UB64(Get(map, "root")),
                            AuthorizationGeneration = ParseLong(Get(map, "authgen")),
                            UpdatedUtcTicks = ParseLong(Get(map, "updated")),
                            SignatureB64 = UB64(Get(map, "sig"))
                        };
                        return true;
                    }
                    finally
                    {
                        Array.Clear(cipher, 0, cipher.Length);
                        if (plain != null) Array.Clear(plain, 0, plain.Length);
                    }
                }
                catch (Exception ex)
                {
                    reason = "设备绑定状态无法在当前电脑解密/验证：" + ex.Message;
                    SaOfflineAuthBlackBox.RecordException(SaBinaryBlackBoxLog.Level.Warn, "Binding.StateReadException", "DeviceBinding", "transient_dpapi_or_filesystem", "read-binding-state", reason, ex, false);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the stored root hash once the record decrypts; this path checks neither the
        /// record's version nor its signature.
        /// </summary>
        internal static bool TryGetPinnedServerRootHash(out string hash)
        {
            hash = null;
            try
            {
                string reason;
                BindingState state;
                if (!TryReadState(out state, out reason) || state == null || string.IsNullOrWhiteSpace(state.ServerRootHash))
                    return false;
                hash = state.ServerRootHash;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the fields with '|' in a fixed order, lowercasing uid and root so that case does
        /// not change the signed bytes. Example: version 3, key ab, device d, uid User, root CD,
        /// generation 2 and ticks 10 give
        /// v=3|key=ab|device=d|uid=user|root=cd|authgen=2|updated=10.
        /// </summary>
        private static string BuildCanonical(BindingState s)
        {
            return
                "v=" + s.Version + "|" +
                "key=" + (s.KeyId ?? string.Empty) + "|" +
                "device=" + (s.DeviceId ?? string.Empty) + "|" +
                "uid=" + (s.AccountUid ?? string.Empty).ToLowerInvariant() + "|" +
                "root=" + (s.ServerRootHash ?? string.Empty).ToLowerInvariant() + "|" +
                "authgen=" + s.AuthorizationGeneration + "|" +
                "updated=" + s.UpdatedUtcTicks;
        }

        /// <summary>
        /// Splits on '\n' and then on the first '=' of each line. Lines with no '=' or starting
        /// with '=' are skipped, later duplicates overwrite earlier ones, and keys match
        /// case-insensitively.
        /// </summary>
        private static Dictionary<string, string> ParseLines(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = (text ?? string.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int idx = lines[i].IndexOf('=');
                if (idx <= 0) continue;
                result[lines[i].Substring(0, idx)] = lines[i].Substring(idx + 1).Trim();
            }
            return result;
        }

        /// <summary>
        /// An absent key yields an empty string, which UB64 and the number parsers turn into an
        /// empty string or 0.
        /// </summary>
        private static string Get(Dictionary<string, string> map, string key)
        {
            string value;
            return map != null && map.TryGetValue(key, out value) ? value : string.Empty;
        }

        private static string B64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Invalid base64 yields an empty string instead of throwing.
        /// </summary>
        private static string UB64(string value)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty)); }
            catch { return string.Empty; }
        }

        private static int ParseInt(string value)
        {
            int n; return int.TryParse(value, out n) ? n : 0;
        }

        private static long ParseLong(string value)
        {
            long n; return long.TryParse(value, out n) ? n : 0L;
        }

        /// <summary>
        /// Compares UTF-8 bytes by OR-ing the XOR of every position, so the loop does not stop at
        /// the first difference; a length difference still returns early, and null counts as empty.
        /// Unlike the copy in SaLicenseTrustAnchor, this one is case-sensitive.
        /// </summary>
        private static bool FixedEquals(string a, string b)
        {
            byte[] x = Encoding.UTF8.GetBytes(a ?? string.Empty);
            byte[] y = Encoding.UTF8.GetBytes(b ?? string.Empty);
            try
            {
                if (x.Length != y.Length) return false;
                int diff = 0;
                for (int i = 0; i < x.Length; i++) diff |= x[i] ^ y[i];
                return diff == 0;
            }
            finally
            {
                Array.Clear(x, 0, x.Length);
                Array.Clear(y, 0, y.Length);
            }
        }

        /// <summary>
        /// Writes to a uniquely named temp file beside the target, then swaps it in with
        /// File.Replace if the target exists or File.Move if not. Failed attempts are retried up to
        /// five times, pausing 25, 50, 75, 100 and 125 ms; after the fifth failure an IOException
        /// wrapping the last error is thrown.
        /// </summary>
        private static void AtomicWrite(string path, byte[] bytes)
        {
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            Exception lastError = null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(tmp, bytes ?? new byte[0]);
                    if (File.Exists(path))
                    {
                        try
                        {
                            File.Replace(tmp, path, null);
                            return;
                        }
                        catch (Exception ex)
                        {
                            lastError = ex;
                            // If Replace failed and the target has meanwhile disappeared, the temp
                            // file is moved into place instead.
                            if (!File.Exists(path))
                            {
                                File.Move(tmp, path);
                                return;
                            }
                        }
                    }
                    else
                    {
                        File.Move(tmp, path);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
                finally
                {
                    // Runs on every path. After a successful Replace or Move the temp file no
                    // longer exists, so this only removes leftovers from failed attempts.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
                Thread.Sleep(25 * (attempt + 1));
            }

            throw new IOException("无法原子更新授权安全状态。", lastError);
        }
    }

    // ===================== SaLicenseTrustAnchor =====================
    // 防止套壳后的应用/服务器把自己的一对公私钥“自洽地”冒充服务器返回。
    // 客户端只信任内置的服务器公钥指纹，或本机受保护绑定记录中的指纹。
    internal static class SaLicenseTrustAnchor
    {
        /// <summary>
        /// Same as the three-argument overload with no server-advertised root.
        /// </summary>
        internal static bool TryValidateCandidatePublicKey(string candidatePem, out string reason)
        {
            return TryValidateCandidatePublicKey(candidatePem, null, out reason);
        }

        /// <summary>
        /// Accepts a candidate key when its fingerprint matches the built-in pin, the root hash in
        /// the device binding record, or a persisted hash of the raw key text. The optional
        /// advertised hash is checked first and can only reject, never accept on its own.
        /// </summary>
        internal static bool TryValidateCandidatePublicKey(string candidatePem, string advertisedRootSha256, out string reason)
        {
            reason = null;
            string candidateHash;
            if (!TryComputeCanonicalPublicKeyHash(candidatePem, out candidateHash, out reason))
                return false;

            if (!string.IsNullOrWhiteSpace(advertisedRootSha256))
            {
                // NormalizeHex keeps only hex digits and requires exactly 64 of them; anything
                // else becomes empty and is rejected as malformed.
                string advertised = NormalizeHex(advertisedRootSha256);
                if (string.IsNullOrWhiteSpace(advertised))
                {
                    reason = "授权服务器返回的 rootSha256 格式无效。";
                    return false;
                }
                if (!FixedEquals(advertised, candidateHash))
                {
                    reason = "授权服务器声明的 rootSha256 与实际授权公钥不一致。";
                    return false;
                }
            }

            // 内置生产公钥指纹。
            bool hasConfiguredPins;
            // hasConfiguredPins is set for every non-empty pin even when it does not match; it
            // decides which refusal reason is given at the end.
            if (MatchesConfiguredProductionRoot(candidateHash, out hasConfiguredPins))
                return true;

            // 平滑迁移：接受本机受保护绑定记录中的信任根指纹。
            string pinnedHash;
            // Uses the root hash from the decrypted binding record, so a computer bound earlier
            // keeps accepting the key it was bound with.
            if (SaDeviceBindingGuard.TryGetPinnedServerRootHash(out pinnedHash) &&
                !string.IsNullOrWhiteSpace(pinnedHash) &&
                FixedEquals(pinnedHash, candidateHash))
            {
                return true;
            }

            // 本机已持久化的可信公钥文本指纹。
            string persistedHash;
            if (SaAuthorizationIntegrityGuard.TryGetPersistedTrustedPublicKeyHash(out persistedHash))
            {
                // Hashes the PEM text itself as UTF-8 and encodes the result in base64, rather
                // than hashing the decoded key bytes. Any change in the text's whitespace or line
                // endings therefore gives a different hash.
                string fileHash = HashUtf8Base64(candidatePem ?? string.Empty);
                if (FixedEquals(persistedHash, fileHash))
                    return true;
            }

            // With a pin configured, failing all three checks is a refusal with the pin-specific
            // message.
            if (hasConfiguredPins)
            {
                reason = "服务器授权公钥既不匹配客户端内置生产信任根，也不匹配本机已安全绑定的历史信任根。";
                return false;
            }

            // Without any pins the result is false either way; the build flag only selects the
            // message.
            if (SaSecurityBuildConfig.RequirePinnedRootOnFreshInstall)
            {
                reason = "安全版拒绝首次信任任意服务器公钥。发布构建必须携带生产 Root Pin；已有授权电脑可使用本机受保护的历史信任根平滑迁移。";
                return false;
            }

            reason = "未配置可信授权根。";
            return false;
        }

        // 计算可安全绑定的公钥指纹：
        // 去掉 PEM 头尾与空白后，对解码出的字节计算 SHA-256。
        internal static bool TryComputeCanonicalPublicKeyHash(string pem, out string hashHex, out string reason)
        {
            hashHex = null;
            reason = null;
            try
            {
                if (string.IsNullOrWhiteSpace(pem))
                {
                    reason = "授权公钥为空";
                    return false;
                }

                // Removing the PEM markers and whitespace leaves the base64 body, so the same key
                // wrapped differently or with CRLF gives the same hash. Any other header text
                // makes the decode throw, which the catch reports.
                byte[] blob = Convert.FromBase64String((pem ?? string.Empty)
                    .Replace("-----BEGIN PUBLIC KEY-----", string.Empty)
                    .Replace("-----END PUBLIC KEY-----", string.Empty)
                    .Replace("-----BEGIN RSA PUBLIC KEY-----", string.Empty)
                    .Replace("-----END RSA PUBLIC KEY-----", string.Empty)
                    .Replace("\r", string.Empty)
                    .Replace("\n", string.Empty)
                    .Replace(" ", string.Empty)
                    .Trim());

                byte[] digest;
                // The decoded bytes are hashed as given, so one key encoded in the two header
                // styles yields two different fingerprints.
                using (SHA256Managed sha = new SHA256Managed())
                {
                    digest = sha.ComputeHash(blob);
                }

                // The result is 64 lowercase hex characters.
                try { hashHex = Hex(digest); }
                finally
                {
                    Array.Clear(blob, 0, blob.Length);
                    Array.Clear(digest, 0, digest.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                reason = "授权公钥无法计算可信指纹：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Base64 of SHA-256 over the text's UTF-8 bytes, with null treated as empty text.
        /// </summary>
        private static string HashUtf8Base64(string text)
        {
            using (SHA256Managed sha = new SHA256Managed())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }

        /// <summary>
        /// Each non-empty constant that normalizes to 64 hex digits counts as a configured pin and
        /// is compared with the candidate through FixedEquals.
        /// </summary>
        private static bool MatchesConfiguredProductionRoot(string candidateCanonical, out bool hasConfiguredPins)
        {
            hasConfiguredPins = false;

            string configured = NormalizeHex("a4ae2dfb6d8709d6fcf4f44bf4f29de0f0d15ddb231710ee2ba9f8e9a55e9bb6");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                hasConfiguredPins = true;
                if (FixedEquals(configured, candidateCanonical))
                    return true;
            }

            string alias = NormalizeHex("");
            if (!string.IsNullOrWhiteSpace(alias))
            {
                hasConfiguredPins = true;
                if (FixedEquals(alias, candidateCanonical))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Drops every non-hex character, such as spaces, colons and dashes, and lowercases the
        /// rest; the result is returned only when exactly 64 digits remain. Example: 64 hex digits
        /// separated by colons give those digits in lowercase, while 63 digits give empty.
        /// </summary>
        private static string NormalizeHex(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            StringBuilder sb = new StringBuilder();
            string text = value.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                if (Uri.IsHexDigit(text[i])) sb.Append(char.ToLowerInvariant(text[i]));
            }
            return sb.Length == 64 ? sb.ToString() : string.Empty;
        }

        /// <summary>
        /// Two lowercase hex digits per byte; null gives an empty string.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder((bytes == null ? 0 : bytes.Length) * 2);
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lowercases both sides first, so hex fingerprints compare case-insensitively; otherwise
        /// it uses the same length check and XOR loop as the binding guard's copy.
        /// </summary>
        private static bool FixedEquals(string a, string b)
        {
            byte[] x = Encoding.UTF8.GetBytes((a ?? string.Empty).ToLowerInvariant());
            byte[] y = Encoding.UTF8.GetBytes((b ?? string.Empty).ToLowerInvariant());
            try
            {
                if (x.Length != y.Length) return false;
                int diff = 0;
                for (int i = 0; i < x.Length; i++) diff |= x[i] ^ y[i];
                return diff == 0;
            }
            finally
            {
                Array.Clear(x, 0, x.Length);
                Array.Clear(y, 0, y.Length);
            }
        }
    }
}
