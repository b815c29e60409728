/*
 * Runs as a short-lived child process that checks a native library against an expected SHA-256,
 * loads it, calls one of two binding entry points and reports the outcome in a result file. Main
 * validates the five arguments and starts a watchdog that ends this process if the given parent
 * exits. It then hashes, loads and calls the library in that order, holding a read-sharing lock on
 * the file throughout. Most outcomes are written through SafeWriteResult as an OK line or an ERR
 * line from BuildError, and Main returns a distinct exit code per failure stage.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SaDeviceProbeWorker
{
    internal static class Program
    {
        private const uint LoadLibrarySearchDllLoadDir = 0x00000100;
        private const uint LoadLibrarySearchDefaultDirs = 0x00001000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetDeviceBindingIdV3Delegate(
            IntPtr outBinding32,
            out uint flags);

        /// <summary>
        /// Arguments in order: Base64 UTF-8 library path, expected SHA-256 as 64 hex characters,
        /// Base64 UTF-8 result path, mode ("auto" or "fallback"), and parent process id. Exit code
        /// 0 means the entry point was called, whatever it returned.
        /// </summary>
        private static int Main(string[] args)
        {
            IntPtr module = IntPtr.Zero;
            IntPtr bindingBuffer = IntPtr.Zero;
            FileStream nativeDllLock = null;
            string resultPath = null;

            try
            {
                // A wrong argument count returns before the result path is known, so no result
                // file is written for it.
                if (args == null || args.Length != 5)
                    return 64;

                // Both paths are decoded before any validation; malformed Base64 throws into the
                // outer catch, and if the result path is the one that failed, that catch has
                // nowhere to write.
                string nativeDllPath = DecodeArg(args[0]);
                string expectedSha256 = (args[1] ?? String.Empty).Trim().ToLowerInvariant();
                resultPath = DecodeArg(args[2]);
                string mode = (args[3] ?? String.Empty).Trim();

                int parentPid;
                // The parent id is checked, and the watchdog started, before the remaining
                // arguments, so even a bad-argument run is tied to the parent's lifetime.
                if (!Int32.TryParse(args[4], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out parentPid)
                    || parentPid <= 0)
                {
                    SafeWriteResult(resultPath, BuildError("BAD_PARENT_PID"));
                    return 65;
                }

                if (!StartParentWatchdog(parentPid))
                {
                    SafeWriteResult(resultPath, BuildError("PARENT_NOT_ALIVE"));
                    return 65;
                }

                // A SHA-256 digest is 32 bytes, which ComputeSha256Hex renders as 64 hex
                // characters, hence the length check.
                if (String.IsNullOrWhiteSpace(nativeDllPath)
                    || String.IsNullOrWhiteSpace(expectedSha256)
                    || expectedSha256.Length != 64
                    || String.IsNullOrWhiteSpace(resultPath)
                    || (mode != "auto" && mode != "fallback"))
                {
                    SafeWriteResult(resultPath, BuildError("BAD_ARGUMENT"));
                    return 65;
                }

                // Resolving to a full path here means the same absolute path is locked, hashed and
                // loaded.
                nativeDllPath = Path.GetFullPath(nativeDllPath);
                if (!File.Exists(nativeDllPath))
                {
                    SafeWriteResult(resultPath, BuildError("NATIVE_NOT_FOUND"));
                    return 66;
                }

                // The library is held open without write or delete sharing from the hash until the
                // end, so it cannot be replaced between the check and the load.
                nativeDllLock = new FileStream(nativeDllPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                string actualSha256 = ComputeSha256Hex(nativeDllPath);
                if (!String.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    SafeWriteResult(resultPath, BuildError("NATIVE_HASH_MISMATCH"));
                    return 67;
                }

                // The hash is checked before loading, so the bytes loaded are the ones that
                // matched.
                module = LoadLibraryExW(
                    nativeDllPath,
                    IntPtr.Zero,
                    LoadLibrarySearchDllLoadDir | LoadLibrarySearchDefaultDirs);

                if (module == IntPtr.Zero)
                {
                    // The error is captured before the retry because LoadLibraryW overwrites the
                    // last Win32 error; both codes end up in the message as
                    // LOAD_LIBRARY_<retry>_FIRST_<first>.
                    int firstError = Marshal.GetLastWin32Error();
                    module = LoadLibraryW(nativeDllPath);
                    if (module == IntPtr.Zero)
                    {
                        SafeWriteResult(
                            resultPath,
                            BuildError(
                                "LOAD_LIBRARY_" +
                                Marshal.GetLastWin32Error().ToString() +
                                "_FIRST_" + firstError.ToString()));
                        return 68;
                    }
                }

                // Mode "fallback" selects the fallback export; "auto" is the only other value that
                // passed validation.
                string symbol =
                    mode == "fallback"
                    ? "SA_GetFallbackDeviceBindingIdV3"
                    : "SA_GetDeviceBindingIdV3";

                IntPtr proc = GetProcAddress(module, symbol);
                if (proc == IntPtr.Zero)
                {
                    SafeWriteResult(resultPath, BuildError("ENTRYPOINT_MISSING"));
                    return 69;
                }

                var getBinding = (GetDeviceBindingIdV3Delegate)
                    Marshal.GetDelegateForFunctionPointer(
                        proc,
                        typeof(GetDeviceBindingIdV3Delegate));

                // The 32-byte buffer is zeroed before the call, so any bytes the entry point
                // leaves untouched are reported as zeros rather than leftover heap contents.
                bindingBuffer = Marshal.AllocHGlobal(32);
                for (int i = 0; i < 32; i++)
                    Marshal.WriteByte(bindingBuffer, i, 0);

                uint flags;
                // The return code and flags are reported as they are; a nonzero rc still produces
                // an OK line, leaving its meaning to whoever reads the result.
                int rc = getBinding(bindingBuffer, out flags);

                // 32 bytes encode to 44 Base64 characters ending in one '=', so an OK line looks
                // like OK|rc|flags|<44 chars>. The managed copy is cleared once encoded.
                byte[] safeCopy = new byte[32];
                Marshal.Copy(bindingBuffer, safeCopy, 0, safeCopy.Length);
                string bindingBase64 = Convert.ToBase64String(safeCopy);
                Array.Clear(safeCopy, 0, safeCopy.Length);

                SafeWriteResult(
                    resultPath,
                    "OK|" + rc.ToString() + "|" + flags.ToString() + "|" + bindingBase64);

                return 0;
            }
            catch (Exception ex)
            {
                // The exception type and message are Base64-wrapped like every other error, so a
                // message containing '|' cannot break the field layout.
                SafeWriteResult(resultPath, BuildError(ex.GetType().Name + ":" + ex.Message));
                return 70;
            }
            finally
            {
                // The buffer is zeroed again before freeing so the binding does not linger in
                // released memory; failures are swallowed so the remaining cleanup still runs.
                if (bindingBuffer != IntPtr.Zero)
                {
                    try
                    {
                        for (int i = 0; i < 32; i++)
                            Marshal.WriteByte(bindingBuffer, i, 0);

                        Marshal.FreeHGlobal(bindingBuffer);
                    }
                    catch
                    {
                    }
                }

                // The module is freed before the file lock is released, so the file stays
                // unreplaceable for as long as it is loaded.
                if (module != IntPtr.Zero)
                {
                    try
                    {
                        FreeLibrary(module);
                    }
                    catch
                    {
                    }
                }

                if (nativeDllLock != null)
                    nativeDllLock.Dispose();
            }
        }

        /// <summary>
        /// Returns false when the id names no running process (GetProcessById throws) or the
        /// process has already exited. On success the Process object is handed to the thread, which
        /// disposes it.
        /// </summary>
        private static bool StartParentWatchdog(int parentPid)
        {
            Process parent = null;
            try
            {
                parent = Process.GetProcessById(parentPid);

                if (parent.HasExited)
                {
                    parent.Dispose();
                    return false;
                }

                // Once the parent is gone, FailFast ends this process immediately, without running
                // Main's finally block; Environment.Exit with 91 is the backup if FailFast throws.
                var thread = new Thread(delegate ()
                {
                    try
                    {
                        // Polled: under Mono WaitForExit returns at once for a process that is
                        // not this one's child.
                        while (!parent.HasExited) Thread.Sleep(250);
                    }
                    catch
                    {
                    }

                    try
                    {
                        parent.Dispose();
                    }
                    catch
                    {
                    }

                    try
                    {
                        Environment.FailFast("Parent Mission Planner exited during TPM probe.");
                    }
                    catch
                    {
                        Environment.Exit(91);
                    }
                });

                // As a background thread it does not keep the process alive after Main returns.
                thread.IsBackground = true;
                thread.Name = "SaDeviceProbeParentWatchdog";
                thread.Start();

                return true;
            }
            catch
            {
                try { if (parent != null) parent.Dispose(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Null or whitespace becomes an empty string, which Main's checks then reject; otherwise
        /// the Base64 text is decoded as UTF-8 and the intermediate bytes are cleared.
        /// </summary>
        private static string DecodeArg(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
                return String.Empty;

            byte[] raw = Convert.FromBase64String(value);
            try
            {
                return Encoding.UTF8.GetString(raw);
            }
            finally
            {
                Array.Clear(raw, 0, raw.Length);
            }
        }

        /// <summary>
        /// Produces ERR| followed by Base64 of the UTF-8 text; for example the 12 bytes of
        /// BAD_ARGUMENT become 16 Base64 characters. Null text becomes UNKNOWN.
        /// </summary>
        private static string BuildError(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text ?? "UNKNOWN");
            try
            {
                return "ERR|" + Convert.ToBase64String(raw);
            }
            finally
            {
                Array.Clear(raw, 0, raw.Length);
            }
        }

        /// <summary>
        /// Opens its own read stream with Read sharing, which coexists with the lock Main already
        /// holds. Each byte becomes two lowercase hex digits, 32 bytes giving 64 characters.
        /// </summary>
        private static string ComputeSha256Hex(string path)
        {
            using (var fs = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(fs);
                try
                {
                    var sb = new StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++)
                        sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
                finally
                {
                    Array.Clear(hash, 0, hash.Length);
                }
            }
        }

        /// <summary>
        /// Does nothing without a path and swallows every error, so reporting never changes Main's
        /// exit code.
        /// </summary>
        private static void SafeWriteResult(string path, string text)
        {
            if (String.IsNullOrWhiteSpace(path))
                return;

            try
            {
                string full = Path.GetFullPath(path);
                string dir = Path.GetDirectoryName(full);
                if (!String.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                // Writing to a uniquely named sibling file first means a reader never sees a
                // partly written result; the random suffix is 32 hex digits.
                string tmp = full + ".tmp." + Guid.NewGuid().ToString("N");

                File.WriteAllText(tmp, text ?? String.Empty, new UTF8Encoding(false));

                // The existing result is deleted first because File.Move fails when the
                // destination exists.
                if (File.Exists(full))
                    File.Delete(full);

                File.Move(tmp, full);
            }
            catch
            {
            }
        }
    }
}
