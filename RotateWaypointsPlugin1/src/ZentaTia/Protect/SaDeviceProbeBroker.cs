/*
 * Runs the native device-binding probe in a separate worker executable and parses its result into
 * a 32-byte binding, a status code and flags. Both entry points refuse a WinForms UI thread, then
 * hold OperationSync while TryProbeDeviceBindingCore does the work. The core checks the native DLL
 * path and hash, clears or honours a stuck earlier worker, resolves the verified worker and starts
 * it with the operation "auto" or "fallback". The worker writes "OK|rc|flags|base64 binding" or
 * "ERR|base64 text" to a per-call result file, which is read only after exit and always deleted.
 * If a worker outlives the kill after a timeout, its PID is remembered and later probes are
 * blocked until it exits.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Runs the native TPM device-binding probe in a disposable process.
    /// A TBS/KSP hang therefore cannot block Mission Planner; a timeout is
    /// reported as TEMP_UNAVAILABLE instead of rotating the platform device identity.
    /// </summary>
    internal static class SaDeviceProbeBroker
    {
        /// <summary>
        /// Probe run limit in milliseconds. With the kill wait added, a timed-out probe can hold
        /// its caller for about 4900 ms.
        /// </summary>
        private const int WorkerTimeoutMs = 4200;
        private const int WorkerKillWaitMs = 700;
        /// <summary>
        /// Guards worker resolution and is taken only inside OperationSync.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Held by both entry points around the core, so one probe runs at a time and the stuck-PID
        /// state is read and written under it.
        /// </summary>
        private static readonly object OperationSync = new object();
        // PID of a timed-out worker that could not be terminated. Further probes
        // are suppressed (transient failure) until that process has exited.
        private static int _stuckWorkerPid;

        /// <summary>
        /// Runs the probe with the operation "auto". On a UI thread it returns at once with rc =
        /// int.MinValue, no binding and timedOut false.
        /// </summary>
        internal static bool TryProbeDeviceBinding(
            string nativePath,
            string nativeHash,
            out byte[] binding,
            out uint flags,
            out int rc,
            out bool timedOut,
            out string reason)
        {
            if (IsLikelyWinFormsUiThread())
            {
                binding = null;
                flags = 0;
                rc = int.MinValue;
                timedOut = false;
                reason = "TEMP_UNAVAILABLE：界面线程不会等待 TPM/KSP 隔离探测。";
                return false;
            }
            lock (OperationSync)
            {
                return TryProbeDeviceBindingCore(
                    "auto", nativePath, nativeHash,
                    out binding, out flags, out rc, out timedOut, out reason);
            }
        }

        /// <summary>
        /// Probes the existing fallback binding, used only to confirm
        /// fallback-to-fallback continuity.
        /// </summary>
        internal static bool TryProbeExistingFallbackBinding(
            string nativePath,
            string nativeHash,
            out byte[] binding,
            out uint flags,
            out int rc,
            out bool timedOut,
            out string reason)
        {
            // The UI-thread refusal mirrors TryProbeDeviceBinding, and the outputs get the same
            // defaults.
            if (IsLikelyWinFormsUiThread())
            {
                binding = null;
                flags = 0;
                rc = int.MinValue;
                timedOut = false;
                reason = "TEMP_UNAVAILABLE：界面线程不会等待 fallback 连续性隔离探测。";
                return false;
            }
            lock (OperationSync)
            {
                return TryProbeDeviceBindingCore(
                    "fallback", nativePath, nativeHash,
                    out binding, out flags, out rc, out timedOut, out reason);
            }
        }

        /// <summary>
        /// Expects OperationSync to be held already. On success, binding is a fresh 32-byte array
        /// and rc and flags are taken from the worker. On every failure, binding is null and rc
        /// stays int.MinValue. rc is passed through as reported, so a true result does not by
        /// itself mean the probe status was good.
        /// </summary>
        private static bool TryProbeDeviceBindingCore(
            string operation,
            string nativePath,
            string nativeHash,
            out byte[] binding,
            out uint flags,
            out int rc,
            out bool timedOut,
            out string reason)
        {
            binding = null;
            flags = 0;
            rc = int.MinValue;
            timedOut = false;
            reason = null;
            // The native DLL must exist and its hash must be 64 characters before a worker starts,
            // because both are forwarded as arguments.
            if (string.IsNullOrWhiteSpace(nativePath) || !File.Exists(nativePath))
            {
                reason = "ZentaTia native path is unavailable.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(nativeHash) || nativeHash.Length != 64)
            {
                reason = "ZentaTia native hash is unavailable.";
                return false;
            }
            if (!TryClearOrSuppressStuckWorker(out reason)) return false;
            string workerPath;
            if (!TryEnsureWorker(out workerPath, out reason)) return false;

            string resultDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Quantum",
                "RalriTro",
                "DeviceProbe",
                "results");
            // A fresh name per call, so a late write from an abandoned worker lands in a file no
            // later call reads.
            string resultPath = Path.Combine(resultDir, Guid.NewGuid().ToString("N") + ".result");
            Process process = null;
            try
            {
                Directory.CreateDirectory(resultDir);
                // Clears any file already at this path before the worker runs, so it cannot be
                // read as this run's result.
                SafeDelete(resultPath);
                string nativePathArg = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFullPath(nativePath)));
                string resultPathArg = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFullPath(resultPath)));
                // Argument order is native path (base64 UTF-8), lower-cased hash, result path
                // (base64 UTF-8), operation, this PID. The working directory is the native DLL's
                // folder, not the worker's.
                var psi = new ProcessStartInfo
                {
                    FileName = workerPath,
                    Arguments = nativePathArg + " " + nativeHash.Trim().ToLowerInvariant() + " " + resultPathArg + " " + operation + " " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture),
                    WorkingDirectory = Path.GetDirectoryName(nativePath) ?? AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                process = Process.Start(psi);
                if (process == null)
                {
                    reason = "TEMP_UNAVAILABLE：TPM 探测安全组件无法启动，可能被安全软件阻止。请使用官方安装器修复安装。";
                    return false;
                }
                // On timeout the result file is not read. A worker that outlives the kill is
                // recorded, and the next probe is refused until it exits.
                if (!process.WaitForExit(WorkerTimeoutMs))
                {
                    timedOut = true;
                    if (!TryTerminate(process))
                    {
                        // Stuck worker still alive — remember PID so the next probe suppresses.
                        try { _stuckWorkerPid = process.Id; } catch { _stuckWorkerPid = 0; }
                        reason = "TEMP_UNAVAILABLE：TPM/KSP 探测超时，安全组件仍在退出；本次不会切换设备身份或要求重新登录。";
                    }
                    else
                    {
                        _stuckWorkerPid = 0;
                        reason = "TEMP_UNAVAILABLE：TPM/KSP 探测超时，隔离安全组件已终止；稍后可自动重试。";
                    }
                    return false;
                }
                // A normal exit with no result file is a temporary failure that reports the exit
                // code.
                if (!File.Exists(resultPath))
                {
                    reason = "TEMP_UNAVAILABLE：TPM 探测安全组件被提前终止或未返回结果。ExitCode=" +
                             SafeExitCode(process) + "。可能被安全软件拦截，请使用官方安装器修复安装。";
                    return false;
                }
                // A read error here is caught by the outer handler and reported as a run failure.
                string payloadText = File.ReadAllText(resultPath, Encoding.UTF8).Trim();
                if (payloadText.StartsWith("ERR|", StringComparison.Ordinal))
                {
                    reason = DecodeWorkerError(payloadText.Substring(4));
                    return false;
                }
                // Exactly four '|'-separated fields are required. Example: "OK|0|3|<44-char
                // base64>" gives rc 0, flags 3 and a 32-byte binding; a fifth field makes the
                // reply invalid.
                string[] parts = payloadText.Split('|');
                if (parts.Length != 4 || !string.Equals(parts[0], "OK", StringComparison.Ordinal))
                {
                    reason = "TPM probe helper returned an invalid response.";
                    return false;
                }
                // Parsed with the current culture's default integer rules. rc may be negative;
                // flags may not.
                if (!int.TryParse(parts[1], out var parsedRc) ||
                    !uint.TryParse(parts[2], out var parsedFlags))
                {
                    reason = "TPM probe helper returned invalid status fields.";
                    return false;
                }
                byte[] parsedBinding;
                try { parsedBinding = Convert.FromBase64String(parts[3]); }
                catch
                {
                    reason = "TPM probe helper returned invalid binding bytes.";
                    return false;
                }
                // Only a 32-byte binding is accepted. An array of any other length is zeroed
                // before it is dropped.
                if (parsedBinding == null || parsedBinding.Length != 32)
                {
                    if (parsedBinding != null) Array.Clear(parsedBinding, 0, parsedBinding.Length);
                    reason = "TPM probe helper returned an invalid binding length.";
                    return false;
                }
                // Outputs are assigned only after every check passes, so a failure never leaves a
                // partial result.
                rc = parsedRc;
                flags = parsedFlags;
                binding = parsedBinding;
                return true;
            }
            catch (Exception ex)
            {
                reason = "TEMP_UNAVAILABLE：TPM 探测安全组件运行失败：" + ex.Message;
                return false;
            }
            finally
            {
                // Disposal and result-file deletion run on every path, timeouts included.
                try { process?.Dispose(); } catch { }
                SafeDelete(resultPath);
            }
        }

        /// <summary>
        /// Resolves the worker at the locator's current probe path. The returned hash must be 64
        /// characters, otherwise a repair-install reason is returned. Nothing is cached between
        /// calls.
        /// </summary>
        private static bool TryEnsureWorker(out string workerPath, out string reason)
        {
            workerPath = null;
            reason = null;
            lock (Sync)
            {
                if (!SaInstalledRuntimeLocator.TryResolveVerified(
                        SaInstalledRuntimeLocator.CurrentDeviceProbeRelativePath,
                        out var resolvedPath,
                        out var resourceHash,
                        out reason))
                {
                    return false;
                }
                if (string.IsNullOrWhiteSpace(resourceHash) || resourceHash.Length != 64)
                {
                    reason = "INSTALLATION_REPAIR_REQUIRED：授权安全组件校验结果无效，请使用官方安装器执行修复安装。";
                    return false;
                }
                workerPath = resolvedPath;
                return true;
            }
        }

        /// <summary>
        /// A thread counts as the UI thread when it is STA and a WinForms message loop is running.
        /// Any error counts as not.
        /// </summary>
        private static bool IsLikelyWinFormsUiThread()
        {
            try
            {
                return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA &&
                       Application.MessageLoop;
            }
            catch { return false; }
        }

        /// <summary>
        /// Decodes the worker's base64 UTF-8 error text and adds a prefix. Text that does not
        /// decode gives a generic message.
        /// </summary>
        private static string DecodeWorkerError(string encoded)
        {
            try
            {
                byte[] raw = Convert.FromBase64String(encoded ?? string.Empty);
                try { return "TPM probe helper: " + Encoding.UTF8.GetString(raw); }
                finally { Array.Clear(raw, 0, raw.Length); }
            }
            catch { return "TPM probe helper returned an error."; }
        }

        /// <summary>
        /// Kills the process if it is running, waits up to WorkerKillWaitMs, then reports
        /// HasExited. Errors from Kill or the wait are ignored, and null counts as exited.
        /// </summary>
        private static bool TryTerminate(Process process)
        {
            if (process == null) return true;
            try { if (!process.HasExited) process.Kill(); } catch { }
            try { process.WaitForExit(WorkerKillWaitMs); } catch { }
            try { return process.HasExited; }
            catch { return false; }
        }

        /// <summary>
        /// Returns true and clears the record in five cases: no PID is stored, the process has
        /// exited, it can be killed now, no such process exists (ArgumentException), or it cannot
        /// be inspected (InvalidOperationException). Otherwise the probe is refused with reason set
        /// and the PID stays recorded.
        /// </summary>
        private static bool TryClearOrSuppressStuckWorker(out string reason)
        {
            reason = null;
            int pid = _stuckWorkerPid;
            if (pid <= 0) return true;
            Process proc = null;
            try
            {
                proc = Process.GetProcessById(pid);
                if (proc.HasExited)
                {
                    _stuckWorkerPid = 0;
                    return true;
                }
                if (TryTerminate(proc))
                {
                    _stuckWorkerPid = 0;
                    return true;
                }
                reason = "TEMP_UNAVAILABLE：上一次 TPM 探测安全组件仍在退出，本次不会重复启动。";
                return false;
            }
            catch (ArgumentException) { _stuckWorkerPid = 0; return true; }
            catch (InvalidOperationException) { _stuckWorkerPid = 0; return true; }
            catch (Exception ex)
            {
                reason = "TEMP_UNAVAILABLE：无法确认上一次 TPM 探测安全组件状态：" + ex.Message;
                return false;
            }
            finally { try { proc?.Dispose(); } catch { } }
        }

        /// <summary>
        /// Returns the exit code, or -1 when the process is null, still running or cannot be
        /// queried.
        /// </summary>
        private static int SafeExitCode(Process process)
        {
            try { return process != null && process.HasExited ? process.ExitCode : -1; }
            catch { return -1; }
        }

        /// <summary>
        /// Deletes the file if present and ignores errors, so the finally block cannot throw.
        /// </summary>
        private static void SafeDelete(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
