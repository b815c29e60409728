using System;
using System.Security.Cryptography;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Shared helpers of the protection code: hashing and the native debugger score.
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
    }
}
