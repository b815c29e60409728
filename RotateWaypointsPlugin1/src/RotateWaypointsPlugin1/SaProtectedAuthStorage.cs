/*
 * Stores authorization files encrypted with Windows DPAPI for the current user, behind a header
 * that marks the format. EncodeForDisk always writes the current format, whose entropy is a
 * SHA-256 of a versioned prefix, a device identity and the lowercased file name. TryReadTextFile
 * and TryDecode reverse this by trying several device identities in turn. Data with the older
 * header is decrypted with key ids from a device key vault, and the key id that works is then
 * pinned. Data with neither header is returned as plain UTF-8 text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RotateWaypointsPlugin1
{
    internal static class SaProtectedAuthStorage
    {
        /// <summary>
        /// Both headers are nine bytes including the trailing NUL and differ only in the version
        /// character, so at most one of them can match a given buffer.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("CFSAUTH3\0");
        private static readonly byte[] LegacyMagic = Encoding.ASCII.GetBytes("CFSAUTH2\0");

        /// <summary>
        /// Matches on the file name alone, case-insensitively, so any directory holding one of
        /// these four names counts; null or blank paths give false.
        /// </summary>
        internal static bool IsSensitiveAuthPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string name = Path.GetFileName(path);
            return string.Equals(name, "sa.session.json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "sa.license.json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "sa_license_public.pem", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "sa.onlineproof.json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reports only whether the file begins with the current header; legacy-format files, short
        /// files, missing files and any I/O error all give false.
        /// </summary>
        internal static bool IsCurrentProtectionFormat(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            try
            {
                // Shares read and delete so other readers and a concurrent replace of the file are
                // not blocked while the header is inspected.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    if (fs.Length < Magic.Length) return false;
                    byte[] header = new byte[Magic.Length];
                    int total = 0;
                    // Read may return fewer bytes than asked, so it loops until the header is full
                    // or the stream ends.
                    while (total < header.Length)
                    {
                        int n = fs.Read(header, total, header.Length - total);
                        if (n <= 0) break;
                        total += n;
                    }
                    return total == header.Length && HasMagic(header, Magic);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Null text is encoded as an empty payload. Throws CryptographicException when no device
        /// identity resolves, so callers must handle failure rather than get unprotected output.
        /// </summary>
        internal static byte[] EncodeForDisk(string path, string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
            byte[] entropy = null;
            byte[] cipher = null;
            try
            {
                string deviceId;
                string reason;
                if (!TryResolveStableDeviceId(out deviceId, out reason) || string.IsNullOrWhiteSpace(deviceId))
                    throw new CryptographicException("本机可信设备身份暂时不可用：" + (reason ?? "unknown"));
                // Only the file name feeds the entropy, so a file moved to another folder still
                // decodes, but a renamed one does not; for example "C:\a\SA.Session.json"
                // contributes "sa.session.json".
                entropy = BuildStableEntropy(path, deviceId);
                cipher = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
                // Layout on disk is the current header followed directly by the DPAPI blob;
                // TryDecode strips exactly this prefix.
                byte[] output = new byte[Magic.Length + cipher.Length];
                Buffer.BlockCopy(Magic, 0, output, 0, Magic.Length);
                Buffer.BlockCopy(cipher, 0, output, Magic.Length, cipher.Length);
                return output;
            }
            finally
            {
                // Clears the working buffers even when encryption throws; the returned array holds
                // its own copy of the cipher bytes.
                Array.Clear(plain, 0, plain.Length);
                if (entropy != null) Array.Clear(entropy, 0, entropy.Length);
                if (cipher != null) Array.Clear(cipher, 0, cipher.Length);
            }
        }

        /// <summary>
        /// Returns false with a reason only when a headered payload cannot be decrypted or another
        /// exception occurs; the CryptographicExceptions thrown inside are caught below and
        /// prefixed with a generic message.
        /// </summary>
        internal static bool TryDecode(string path, byte[] bytes, out string text, out string reason)
        {
            text = null; reason = null;
            try
            {
                // A null buffer is treated as empty, which matches neither header and so decodes
                // to an empty string with success.
                if (bytes == null) bytes = new byte[0];
                // The current header is checked first, and a failure here is thrown rather than
                // retried with the legacy path.
                if (HasMagic(bytes, Magic))
                {
                    byte[] cipher = new byte[bytes.Length - Magic.Length];
                    Buffer.BlockCopy(bytes, Magic.Length, cipher, 0, cipher.Length);
                    byte[] plain = null;
                    try
                    {
                        string deviceReason;
                        if (TryUnprotectWithStableDevice(path, cipher, out plain, out deviceReason) && plain != null)
                        {
                            text = Encoding.UTF8.GetString(plain);
                            return true;
                        }
                        // Carries the device-level reason out to the outer catch, which turns it
                        // into the returned reason.
                        throw new CryptographicException(deviceReason ?? "本机可信设备身份暂时不可用");
                    }
                    finally
                    {
                        Array.Clear(cipher, 0, cipher.Length);
                        if (plain != null) Array.Clear(plain, 0, plain.Length);
                    }
                }
                // Legacy payloads are decrypted with vault key ids; success also pins the matching
                // key id as a side effect.
                if (HasMagic(bytes, LegacyMagic))
                {
                    byte[] cipher = new byte[bytes.Length - LegacyMagic.Length];
                    Buffer.BlockCopy(bytes, LegacyMagic.Length, cipher, 0, cipher.Length);
                    byte[] plain = null;
                    try
                    {
                        string keyReason;
                        if (TryUnprotectWithExistingDeviceKeys(path, cipher, out plain, out keyReason) && plain != null)
                        {
                            text = Encoding.UTF8.GetString(plain);
                            return true;
                        }
                        throw new CryptographicException(keyReason ?? "本机授权密钥暂时不可用");
                    }
                    finally
                    {
                        Array.Clear(cipher, 0, cipher.Length);
                        if (plain != null) Array.Clear(plain, 0, plain.Length);
                    }
                }
                // Bytes with no recognized header are taken as UTF-8 plain text and reported as
                // success.
                text = Encoding.UTF8.GetString(bytes);
                return true;
            }
            catch (Exception ex)
            {
                reason = "授权密文无法在当前设备解密：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A missing file reports a fixed reason instead of throwing; read errors report the
        /// exception message.
        /// </summary>
        internal static bool TryReadTextFile(string path, out string text, out string reason)
        {
            text = null; reason = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { reason = "授权文件不存在"; return false; }
                byte[] bytes = File.ReadAllBytes(path);
                return TryDecode(path, bytes, out text, out reason);
            }
            catch (Exception ex) { reason = ex.Message; return false; }
        }

        /// <summary>
        /// Compares only the prefix; a buffer equal to the header alone matches and leaves an empty
        /// cipher.
        /// </summary>
        private static bool HasMagic(byte[] bytes, byte[] magic)
        {
            if (bytes == null || magic == null || bytes.Length < magic.Length) return false;
            for (int i = 0; i < magic.Length; i++) if (bytes[i] != magic[i]) return false;
            return true;
        }

        /// <summary>
        /// Tries three sources in order: the cached or trusted identity, a silent resolution based
        /// on the application directory, then the persisted trusted device. Exceptions from each
        /// source are swallowed so the next one still runs.
        /// </summary>
        private static bool TryResolveStableDeviceId(out string deviceId, out string reason)
        {
            deviceId = null;
            reason = null;
            try
            {
                if (ZentaTia.Protect.SaDeviceIdentity.TryGetCachedOrTrustedDeviceB64(out deviceId)
                    && !string.IsNullOrWhiteSpace(deviceId))
                    return true;
            }
            catch { deviceId = null; }
            string firstReason = null;
            try
            {
                // Only this step supplies a failure reason, which becomes the reported reason if
                // the persisted device is also unavailable.
                if (ZentaTia.Protect.SaDeviceIdentity.TryGetDeviceB64Silent(AppDomain.CurrentDomain.BaseDirectory, out deviceId, out firstReason)
                    && !string.IsNullOrWhiteSpace(deviceId))
                    return true;
            }
            catch (Exception ex) { firstReason = ex.Message; }
            try
            {
                string pinned;
                if (SaAuthorizationIntegrityGuard.TryGetPersistedTrustedDevice(out pinned) && !string.IsNullOrWhiteSpace(pinned))
                {
                    deviceId = pinned;
                    return true;
                }
            }
            catch { }
            reason = string.IsNullOrWhiteSpace(firstReason) ? "没有可用的已验证设备身份" : firstReason;
            deviceId = null;
            return false;
        }

        /// <summary>
        /// Builds an ordered, de-duplicated candidate list (fast trusted, persisted, freshly
        /// resolved) and tries each one with the current entropy scheme. The first device that
        /// decrypts wins.
        /// </summary>
        private static bool TryUnprotectWithStableDevice(string path, byte[] cipher, out byte[] plain, out string reason)
        {
            plain = null;
            reason = null;
            var devices = new System.Collections.Generic.List<string>(3);
            AddDeviceCandidate(devices, GetFastTrustedDevice());
            try
            {
                string pinned;
                if (SaAuthorizationIntegrityGuard.TryGetPersistedTrustedDevice(out pinned))
                    AddDeviceCandidate(devices, pinned);
            }
            catch { }
            string resolverReason = null;
            try
            {
                string currentDevice;
                ZentaTia.Protect.SaDeviceIdentity.TryGetDeviceB64Silent(AppDomain.CurrentDomain.BaseDirectory, out currentDevice, out resolverReason);
                AddDeviceCandidate(devices, currentDevice);
            }
            catch (Exception ex) { resolverReason = ex.Message; }
            string lastReason = null;
            for (int i = 0; i < devices.Count; i++)
            {
                // TryUnprotect clears each entropy buffer after use, so a new one is built for
                // every attempt.
                if (TryUnprotect(cipher, BuildStableEntropy(path, devices[i]), out plain, out lastReason)) return true;
            }
            // Fall back to the device recorded in sa.offline.json when it differs from the
            // candidates tried above. It is deliberately not pinned here and no state file
            // is written.
            string receiptDevice;
            if (TryGetOfflineStateDeviceCandidate(path, out receiptDevice))
            {
                bool seen = false;
                // Skips the offline device hash when it equals a candidate already tried, avoiding
                // a repeat DPAPI call.
                for (int i = 0; i < devices.Count; i++) if (string.Equals(devices[i], receiptDevice, StringComparison.Ordinal)) { seen = true; break; }
                if (!seen && TryUnprotect(cipher, BuildStableEntropy(path, receiptDevice), out plain, out lastReason))
                {
                    return true;
                }
            }
            // The "unavailable" message is used only when no candidate existed and no decryption
            // was attempted; once any attempt fails, the message reports that the identities could
            // not decrypt and includes the last DPAPI error.
            reason = (devices.Count == 0 && string.IsNullOrWhiteSpace(lastReason))
                ? "本机可信设备身份暂时不可用" + (string.IsNullOrWhiteSpace(resolverReason) ? string.Empty : "：" + resolverReason)
                : "当前可信设备身份无法解密本机授权密文" + (string.IsNullOrWhiteSpace(lastReason) ? string.Empty : "：" + lastReason);
            return false;
        }

        /// <summary>
        /// Reads sa.offline.json from the protected file's directory, or the application directory
        /// when the path has none. Files that are empty or over 64 KiB, and values that are empty
        /// or over 4096 characters after trimming, are rejected.
        /// </summary>
        private static bool TryGetOfflineStateDeviceCandidate(string protectedPath, out string device)
        {
            device = null;
            try
            {
                string dir = Path.GetDirectoryName(protectedPath ?? string.Empty);
                if (string.IsNullOrWhiteSpace(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
                string path = Path.Combine(dir, "sa.offline.json");
                if (!File.Exists(path)) return false;
                FileInfo fi = new FileInfo(path);
                if (fi.Length <= 0 || fi.Length > 65536) return false;
                string json = File.ReadAllText(path, Encoding.UTF8);
                string value;
                // Tries the camel-case key first, then the snake-case one; the lookup itself
                // ignores case.
                if (!TryExtractSimpleJsonString(json, "deviceHash", out value) &&
                    !TryExtractSimpleJsonString(json, "device_hash", out value)) return false;
                value = (value ?? string.Empty).Trim();
                if (value.Length == 0 || value.Length > 4096) return false;
                device = value;
                return true;
            }
            catch { device = null; return false; }
        }

        /// <summary>
        /// Minimal extractor for a string value: finds the first case-insensitive occurrence of the
        /// quoted name, then expects a colon and an opening quote with optional whitespace between
        /// them. For example, {"deviceHash" : "ab\/c"} yields "ab/c".
        /// </summary>
        private static bool TryExtractSimpleJsonString(string json, string name, out string value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(name)) return false;
            string token = "\"" + name + "\"";
            int idx = json.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            idx += token.Length;
            while (idx < json.Length && char.IsWhiteSpace(json[idx])) idx++;
            if (idx >= json.Length || json[idx] != ':') return false;
            idx++;
            while (idx < json.Length && char.IsWhiteSpace(json[idx])) idx++;
            // Non-string values such as numbers, null or objects are not accepted and give false.
            if (idx >= json.Length || json[idx] != '"') return false;
            idx++;
            StringBuilder sb = new StringBuilder();
            bool esc = false;
            while (idx < json.Length)
            {
                char ch = json[idx++];
                if (esc)
                {
                    switch (ch)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        // Unicode escapes and any other escape character make the whole extraction
                        // fail.
                        default: return false;
                    }
                    esc = false;
                    continue;
                }
                if (ch == '\\') { esc = true; continue; }
                if (ch == '"') { value = sb.ToString(); return true; }
                sb.Append(ch);
                // Stops once the decoded value passes 4096 characters; an unterminated string also
                // ends in false.
                if (sb.Length > 4096) return false;
            }
            return false;
        }

        /// <summary>
        /// Returns null on failure or exception so AddDeviceCandidate can ignore it.
        /// </summary>
        private static string GetFastTrustedDevice()
        {
            try
            {
                string device;
                if (ZentaTia.Protect.SaDeviceIdentity.TryGetCachedOrTrustedDeviceB64(out device))
                    return device;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Ignores blank ids and exact ordinal duplicates, keeping the first-seen order that
        /// decides which device is tried first.
        /// </summary>
        private static void AddDeviceCandidate(System.Collections.Generic.List<string> devices, string device)
        {
            if (devices == null || string.IsNullOrWhiteSpace(device)) return;
            for (int i = 0; i < devices.Count; i++) if (string.Equals(devices[i], device, StringComparison.Ordinal)) return;
            devices.Add(device);
        }

        /// <summary>
        /// Produces 32 bytes of entropy for the current format; blank device ids throw instead of
        /// producing a device-free key.
        /// </summary>
        private static byte[] BuildStableEntropy(string path, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) throw new CryptographicException("可信设备身份为空");
            string name = Path.GetFileName(path ?? string.Empty).ToLowerInvariant();
            string material = "ContentFlow.AuthStorage.v4|" + deviceId + "|" + name;
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(material));
        }

        /// <summary>
        /// Requires at least one vault key id. For each id it tries, in order, the id with the
        /// resolved device, the id with the pinned device when that differs, and then the older
        /// device-free scheme. The first success pins that id.
        /// </summary>
        private static bool TryUnprotectWithExistingDeviceKeys(string path, byte[] cipher, out byte[] plain, out string reason)
        {
            plain = null;
            reason = null;
            string[] ids;
            string keyReason;
            if (!ZentaTia.Protect.SaDeviceKeyVault.TryGetExistingKeyIds(out ids, out keyReason) || ids == null || ids.Length == 0)
            {
                reason = "本机密码学设备密钥暂时不可用：" + (keyReason ?? "unknown");
                return false;
            }
            string deviceId;
            string deviceReason;
            ZentaTia.Protect.SaDeviceIdentity.TryGetDeviceB64Silent(AppDomain.CurrentDomain.BaseDirectory, out deviceId, out deviceReason);
            string pinnedDevice;
            SaAuthorizationIntegrityGuard.TryGetPersistedTrustedDevice(out pinnedDevice);
            // Falls back to the verified bound device when no trusted device has been persisted.
            if (string.IsNullOrWhiteSpace(pinnedDevice)) SaDeviceBindingGuard.TryGetVerifiedBoundDeviceId(out pinnedDevice);
            string lastReason = null;
            for (int i = 0; i < ids.Length; i++)
            {
                string keyId = ids[i];
                if (string.IsNullOrWhiteSpace(keyId)) continue;
                if (!string.IsNullOrWhiteSpace(deviceId) && TryUnprotect(cipher, BuildEntropyForKeyId(path, keyId, deviceId), out plain, out lastReason))
                {
                    // A decrypt that succeeds but cannot pin its key id still fails, and
                    // TryPinDecodedKey clears the plaintext first.
                    if (!TryPinDecodedKey(keyId, ref plain, out reason)) return false;
                    return true;
                }
                if (!string.IsNullOrWhiteSpace(pinnedDevice) && !string.Equals(pinnedDevice, deviceId, StringComparison.Ordinal) &&
                    TryUnprotect(cipher, BuildEntropyForKeyId(path, keyId, pinnedDevice), out plain, out lastReason))
                {
                    if (!TryPinDecodedKey(keyId, ref plain, out reason)) return false;
                    return true;
                }
                if (TryUnprotect(cipher, BuildLegacyEntropyV2ForKeyId(path, keyId), out plain, out lastReason))
                {
                    if (!TryPinDecodedKey(keyId, ref plain, out reason)) return false;
                    return true;
                }
            }
            // Combines the last DPAPI error with the device resolution reason, which may explain
            // why the device-bound attempts were skipped.
            reason = "现有设备密钥均无法解密本机授权密文" + (string.IsNullOrWhiteSpace(lastReason) ? string.Empty : "：" + lastReason) + (string.IsNullOrWhiteSpace(deviceReason) ? string.Empty : "；设备绑定状态：" + deviceReason);
            return false;
        }

        /// <summary>
        /// Takes plain by reference so that on a pin failure the caller's buffer is wiped and
        /// nulled, not just a local copy.
        /// </summary>
        private static bool TryPinDecodedKey(string keyId, ref byte[] plain, out string reason)
        {
            if (ZentaTia.Protect.SaDeviceKeyVault.TryPinExistingKeyIdFromProtectedAuthorization(keyId, out reason)) return true;
            if (plain != null) Array.Clear(plain, 0, plain.Length);
            plain = null;
            reason = "已验证授权密文对应的设备密钥暂时无法固定：" + (reason ?? "unknown");
            return false;
        }

        /// <summary>
        /// Wraps DPAPI Unprotect for the current user, turning exceptions into a false result with
        /// the message as the reason. The entropy array is always cleared, so callers must not
        /// reuse it.
        /// </summary>
        private static bool TryUnprotect(byte[] cipher, byte[] entropy, out byte[] plain, out string reason)
        {
            plain = null; reason = null;
            try
            {
                plain = ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser);
                return plain != null;
            }
            catch (Exception ex) { reason = ex.Message; plain = null; return false; }
            finally { if (entropy != null) Array.Clear(entropy, 0, entropy.Length); }
        }

        /// <summary>
        /// Entropy for the older header tied to both a vault key id and a device id; either being
        /// blank throws, and the caller's outer catch turns that into a failure.
        /// </summary>
        private static byte[] BuildEntropyForKeyId(string path, string keyId, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(deviceId)) throw new CryptographicException("设备密钥或设备绑定为空");
            string name = Path.GetFileName(path ?? string.Empty).ToLowerInvariant();
            string material = "ContentFlow.AuthStorage.v3|" + keyId + "|" + deviceId + "|" + name;
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(material));
        }

        /// <summary>
        /// Oldest entropy scheme, tied only to the key id and the file name; it is tried last for
        /// each key id.
        /// </summary>
        private static byte[] BuildLegacyEntropyV2ForKeyId(string path, string keyId)
        {
            if (string.IsNullOrWhiteSpace(keyId)) throw new CryptographicException("本机密码学设备密钥暂时不可用");
            string name = Path.GetFileName(path ?? string.Empty).ToLowerInvariant();
            string material = "ContentFlow.AuthStorage.v2|" + keyId + "|" + name;
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(material));
        }
    }
}
