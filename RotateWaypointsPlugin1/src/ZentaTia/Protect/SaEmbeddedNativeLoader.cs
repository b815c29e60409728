/*
 * Loads the installed native runtime DLL into this process once and keeps its module handle, path
 * and hash for other code to read. TryEnsureLoaded gets a verified path from
 * SaInstalledRuntimeLocator and checks that the PE machine type matches this process's bitness. It
 * then calls LoadLibraryExW and falls back to LoadLibraryW if that fails. All state lives in
 * static fields guarded by Sync. A success is kept, while a failure is recorded by Fail and
 * returned unchanged for FailureRetryDelay before a new attempt is made. Load failures carry a
 * diagnostic from trying to load the VC++ runtime DLLs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ZentaTia.Protect
{
    /// <summary>
    /// No member of this class frees the loaded module, so a successful load stays in place for the
    /// process lifetime.
    /// </summary>
    internal static class SaEmbeddedNativeLoader
    {
        internal const string NativeFileName = "PrineBex.Native.dll";
        /// <summary>
        /// Together with _lastFailureUtcTicks, this drives the retry backoff. A non-zero _module
        /// plus a path marks success.
        /// </summary>
        private static bool _attempted;
        private static IntPtr _module;
        private static string _nativePath;
        private static string _resourceHash;
        private static string _failureReason;
        /// <summary>
        /// UTC ticks of the last failure. 0 means no failure is recorded.
        /// </summary>
        private static long _lastFailureUtcTicks;
        private static readonly object Sync = new object();
        /// <summary>
        /// Window during which a recorded failure is returned without retrying.
        /// </summary>
        private static readonly TimeSpan FailureRetryDelay = TimeSpan.FromSeconds(3);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryExW(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// These are the LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR and LOAD_LIBRARY_SEARCH_DEFAULT_DIRS
        /// flags. Dependencies are then looked up in the DLL's own folder and the default search
        /// directories.
        /// </summary>
        private const uint LoadLibrarySearchDllLoadDir = 0x00000100;
        private const uint LoadLibrarySearchDefaultDirs = 0x00001000;

        /// <summary>
        /// Read under Sync. They stay null or IntPtr.Zero until a load succeeds and are reset by
        /// Fail.
        /// </summary>
        internal static string NativePath { get { lock (Sync) return _nativePath; } }
        internal static string ResourceHash { get { lock (Sync) return _resourceHash; } }
        internal static IntPtr ModuleHandle { get { lock (Sync) return _module; } }

        /// <summary>
        /// Returns the cached path when already loaded. If the last failure is less than
        /// FailureRetryDelay old, it returns that failure's reason without retrying; after the
        /// delay it tries again. Example: after a failure at t, calls at t+1 s and t+2.9 s get the
        /// stored reason, and a call at t+3 s reloads.
        /// </summary>
        internal static bool TryEnsureLoaded(out string nativePath, out string reason)
        {
            lock (Sync)
            {
                if (_module != IntPtr.Zero && !string.IsNullOrWhiteSpace(_nativePath))
                {
                    nativePath = _nativePath;
                    reason = null;
                    return true;
                }

                if (_attempted && _lastFailureUtcTicks > 0)
                {
                    long age = DateTime.UtcNow.Ticks - _lastFailureUtcTicks;
                    // A negative age, as after the clock moves backwards, skips the backoff and
                    // retries at once.
                    if (age >= 0 && age < FailureRetryDelay.Ticks)
                    {
                        nativePath = null;
                        reason = _failureReason;
                        return false;
                    }
                    // 退避到期 → 本次调用重新尝试加载。
                    _attempted = false;
                }
                _attempted = true;
                nativePath = null;
                reason = null;

                try
                {
                    // Only the locator's verified path is loaded, and the locator's reason is
                    // stored as is.
                    if (!SaInstalledRuntimeLocator.TryResolveVerified(
                            SaInstalledRuntimeLocator.CurrentZentaTiaRelativePath,
                            out string runtimePath,
                            out string resourceHash,
                            out reason))
                    {
                        return Fail(reason, out nativePath, out reason);
                    }

                    string archReason;
                    // Checked before loading, so a DLL of the wrong bitness is reported as a
                    // repair case instead of a bare load error.
                    if (!ValidatePeArchitecture(runtimePath, Environment.Is64BitProcess, out archReason))
                    {
                        return Fail(archReason, out nativePath, out reason);
                    }

                    IntPtr handle = LoadLibraryExW(
                        runtimePath,
                        IntPtr.Zero,
                        LoadLibrarySearchDefaultDirs | LoadLibrarySearchDllLoadDir);
                    if (handle == IntPtr.Zero)
                    {
                        // Captured now because the LoadLibraryW call below overwrites the last
                        // error.
                        int loadEx = Marshal.GetLastWin32Error();
                        // 兼容兜底：某些 SxS / 老 Windows 版本上 LOAD_LIBRARY_SEARCH_*
                        // 可能返回 ERROR_INVALID_PARAMETER 之类的奇怪错误码；
                        // 退一步用 LoadLibraryW 走系统默认搜索路径再试一次。
                        handle = LoadLibraryW(runtimePath);
                        if (handle == IntPtr.Zero)
                        {
                            int loadW = Marshal.GetLastWin32Error();
                            reason = "TEMP_UNAVAILABLE：已安装 ZentaTia 无法加载。Win32Error=" + loadW +
                                     " (LoadLibraryEx=" + loadEx + ")" + BuildDependencyDiagnostic() +
                                     "。请使用官方安装器执行修复安装。";
                            return Fail(reason, out nativePath, out reason);
                        }
                    }

                    // All success fields are set together and the failure record is cleared, so
                    // the next call takes the fast path.
                    _module = handle;
                    _nativePath = runtimePath;
                    _resourceHash = resourceHash;
                    _failureReason = null;
                    _lastFailureUtcTicks = 0;
                    nativePath = runtimePath;
                    reason = null;
                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions also go through Fail, so they share the retry backoff.
                    reason = "TEMP_UNAVAILABLE：已安装 ZentaTia 初始化失败：" + ex.Message +
                             "。请使用官方安装器执行修复安装。";
                    return Fail(reason, out nativePath, out reason);
                }
            }
        }

        /// <summary>
        /// Throwing form of TryEnsureLoaded. A null reason is replaced by a fixed message.
        /// </summary>
        internal static void EnsureLoadedOrThrow()
        {
            if (!TryEnsureLoaded(out _, out var reason))
                throw new DllNotFoundException(reason ?? "已安装 ZentaTia 无法加载。");
        }

        /// <summary>
        /// Delegates to the locator to check a path against the current runtime location. It does
        /// not consult whether the DLL is loaded.
        /// </summary>
        internal static bool IsManagedNativePath(string path)
        {
            return SaInstalledRuntimeLocator.IsVerifiedRuntimePath(
                path,
                SaInstalledRuntimeLocator.CurrentZentaTiaRelativePath);
        }

        // Clears the "loaded" markers, records the reason and time, and returns false.
        // Until FailureRetryDelay has passed, TryEnsureLoaded() returns the recorded
        // reason without retrying.
        private static bool Fail(string failure, out string nativePath, out string reason)
        {
            _module = IntPtr.Zero;
            _nativePath = null;
            _resourceHash = null;
            _failureReason = failure;
            _lastFailureUtcTicks = DateTime.UtcNow.Ticks;
            nativePath = null;
            reason = failure;
            return false;
        }

        // PE header parser: confirm the native DLL matches the host process
        // bitness (AMD64 vs 386).
        private const ushort PeMachineAmd64 = 0x8664;
        private const ushort PeMachineI386 = 0x014C;

        /// <summary>
        /// Reads up to 512 bytes and checks the MZ magic, the PE offset stored at byte 60, the
        /// "PE\0\0" signature and the 2-byte machine field after it. Example: a 64-bit process
        /// wants 0x8664, so a DLL with 0x014C is rejected with a repair reason. A PE header outside
        /// the bytes read is reported as invalid.
        /// </summary>
        private static bool ValidatePeArchitecture(string path, bool want64Bit, out string reason)
        {
            reason = null;
            try
            {
                // 512 bytes cover the DOS stub, the "PE\0\0" signature and the
                // Machine field for common layouts.
                byte[] header = new byte[512];
                int read;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    read = stream.Read(header, 0, header.Length);
                }
                // At least 128 bytes are required, which covers the 4-byte offset at position 60.
                if (read < 128 || header[0] != (byte)'M' || header[1] != (byte)'Z')
                {
                    reason = "INSTALLATION_REPAIR_REQUIRED：ZentaTia 不是有效的 PE 文件。";
                    return false;
                }
                int peOffset = BitConverter.ToInt32(header, 60);
                // peOffset + 6 must fit within the bytes read, to cover the 4-byte signature and
                // the 2-byte machine field.
                if (peOffset < 0 || peOffset + 6 > read)
                {
                    reason = "INSTALLATION_REPAIR_REQUIRED：ZentaTia PE 头无效。";
                    return false;
                }
                if (header[peOffset] != (byte)'P' || header[peOffset + 1] != (byte)'E' ||
                    header[peOffset + 2] != 0 || header[peOffset + 3] != 0)
                {
                    reason = "INSTALLATION_REPAIR_REQUIRED：ZentaTia PE 签名无效。";
                    return false;
                }
                ushort machine = BitConverter.ToUInt16(header, peOffset + 4);
                ushort want = want64Bit ? PeMachineAmd64 : PeMachineI386;
                if (machine != want)
                {
                    reason = "INSTALLATION_REPAIR_REQUIRED：ZentaTia 架构与当前 Mission Planner 进程不匹配。";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // I/O errors are reported as temporary rather than as a repair case.
                reason = "TEMP_UNAVAILABLE：ZentaTia 架构验证失败：" + ex.Message;
                return false;
            }
        }

        // Only checks for vcruntime140.dll / msvcp140.dll.
        private static bool TryProbeCurrentProcessVcRuntime(out string reason)
        {
            reason = null;
            string[] probes = new string[]
            {
                "vcruntime140.dll",
                "msvcp140.dll"
            };
            System.Text.StringBuilder missing = null;
            for (int i = 0; i < probes.Length; i++)
            {
                IntPtr handle = IntPtr.Zero;
                try
                {
                    // Each DLL is loaded by name through the default search order, and each handle
                    // obtained is released again in finally. A failure is recorded with its Win32
                    // error code.
                    handle = LoadLibraryW(probes[i]);
                    if (handle == IntPtr.Zero)
                    {
                        if (missing == null) missing = new System.Text.StringBuilder();
                        if (missing.Length > 0) missing.Append(", ");
                        missing.Append(probes[i]).Append("(Win32=").Append(Marshal.GetLastWin32Error()).Append(')');
                    }
                }
                catch (Exception ex)
                {
                    if (missing == null) missing = new System.Text.StringBuilder();
                    if (missing.Length > 0) missing.Append(", ");
                    missing.Append(probes[i]).Append('(').Append(ex.Message).Append(')');
                }
                finally
                {
                    try { if (handle != IntPtr.Zero) FreeLibrary(handle); }
                    catch { }
                }
            }
            // Example: if only msvcp140.dll fails with error 126, the list reads
            // "msvcp140.dll(Win32=126)".
            if (missing == null || missing.Length == 0) return true;
            reason = "缺少或无法装载 " + missing;
            return false;
        }

        // Appended to LoadLibrary failure messages so a user (or support) can
        // see whether the missing piece is the VC++ runtime or another native
        // dependency of PrineBex.Native.dll.
        private static string BuildDependencyDiagnostic()
        {
            try
            {
                // Returns the missing-runtime list when the probe fails. Otherwise, or on any
                // exception, it returns fixed text saying the basic runtimes loaded.
                if (!TryProbeCurrentProcessVcRuntime(out string vcReason))
                {
                    return "；VC++ 运行库诊断：" + vcReason;
                }
            }
            catch { }
            return "；基础 VC++ 运行库探测正常，可能仍缺少其他原生依赖或被安全软件临时阻止";
        }
    }
}
