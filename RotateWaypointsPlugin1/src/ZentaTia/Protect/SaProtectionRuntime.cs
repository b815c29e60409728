using System;
using System.Security.Cryptography;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Shared helpers of the protection code: hashing, the native debugger score, readiness,
    /// the reverse-engineering hook and the local data seal.
    /// </summary>
    internal static class SaProtectionRuntime
    {
        /// <summary>
        /// SHA-256 of the data; null hashes as empty.
        /// </summary>
        internal static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data ?? new byte[0]);
            }
        }

        /// <summary>
        /// The native SA_AntiDebugScore; 0 when the installed native cannot be loaded or the call
        /// fails.
        /// </summary>
        internal static int GetAntiDebugScoreSafe()
        {
            try
            {
                SaEmbeddedNativeLoader.EnsureLoadedOrThrow();
                return SaNative.SA_AntiDebugScore();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The installed native protection library is loaded (loading is tried here, with the
        /// loader's retry delay after a failure).
        /// </summary>
        internal static bool IsNativeReady
        {
            get
            {
                string path, reason;
                try { return SaEmbeddedNativeLoader.TryEnsureLoaded(out path, out reason); }
                catch { return false; }
            }
        }

        /// <summary>
        /// The authorization guard has reached a decision and is not locked. Whether the decision
        /// allows anything is still asked of the guard.
        /// </summary>
        internal static bool IsAuthReady
        {
            get
            {
                RotateWaypointsPlugin1.SaAuthorizationIntegrityGuard.FastOfflineDecision decision;
                try
                {
                    return RotateWaypointsPlugin1.SaAuthorizationIntegrityGuard.TryGetFastOfflineDecision(out decision)
                        && decision.Initialized && !RotateWaypointsPlugin1.SaAuthorizationIntegrityGuard.IsPermanentlyLocked;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// The process-wide reverse-engineering hook that sealed data passes through; null until set.
        /// </summary>
        internal static ISaReverseEngineeringHook HardeningHook { get; private set; }

        internal static void SetReverseEngineeringHook(ISaReverseEngineeringHook hook)
        {
            HardeningHook = hook;
        }

        /// <summary>
        /// Seals data with DPAPI for this user (or this machine); the first byte keeps the scope.
        /// The result passes the hardening hook with the current debugger score.
        /// </summary>
        internal static byte[] EncryptData(byte[] plain, bool machineScope)
        {
            DataProtectionScope scope = machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
            byte[] body = ProtectedData.Protect(plain ?? new byte[0], null, scope);
            byte[] blob = new byte[body.Length + 1];
            blob[0] = machineScope ? (byte)1 : (byte)0;
            Buffer.BlockCopy(body, 0, blob, 1, body.Length);
            return Tap("EncryptData", blob);
        }

        /// <summary>
        /// Opens a blob of EncryptData; throws CryptographicException when it is not one.
        /// </summary>
        internal static byte[] DecryptData(byte[] blob)
        {
            if (blob == null || blob.Length < 2 || blob[0] > 1) throw new CryptographicException("密文格式错误");
            byte[] body = new byte[blob.Length - 1];
            Buffer.BlockCopy(blob, 1, body, 0, body.Length);
            byte[] plain = ProtectedData.Unprotect(body, null, blob[0] == 1 ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
            return Tap("DecryptData", plain);
        }

        private static byte[] Tap(string op, byte[] buffer)
        {
            ISaReverseEngineeringHook hook = HardeningHook;
            if (hook == null) return buffer;
            try { hook.OnIntercept(op, buffer.Length, GetAntiDebugScoreSafe(), ref buffer); } catch { }
            return buffer ?? new byte[0];
        }
    }
}
