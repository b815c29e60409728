/*
 * Runs platform-key operations (exists, create, info and sign) in a separate worker executable and
 * turns its reply into typed results. Each public method calls TryRun. TryRun refuses the UI
 * thread and serialises calls on OperationSync. It then checks for a stuck earlier worker,
 * resolves the verified worker path and starts the worker with base64 arguments, waiting up to
 * WorkerTimeoutMs. The worker writes "OK|payload", "MISS" or "ERR|base64 text" to a per-call
 * result file, which is read only after exit and deleted in finally. If a worker outlives the kill
 * after a timeout, its PID is kept in _stuckWorkerPid, and later calls are refused until it is
 * gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Executes all TPM/Platform-key operations (key creation, public-key export
    /// and signing) in a disposable component.
    /// The worker has a bounded lifetime: a hang returns a recoverable temporary error
    /// and never blocks Mission Planner or rotates an established device binding.
    /// </summary>
    internal static class SaDeviceKeyBroker
    {
        /// <summary>
        /// Upper bound in milliseconds for one worker run. Past it the call reports timedOut and
        /// the worker is killed.
        /// </summary>
        private const int WorkerTimeoutMs = 3500;
        /// <summary>
        /// Extra wait after Kill before the worker counts as stuck. A timed-out call can therefore
        /// block its caller for about 3500 + 700 = 4200 ms.
        /// </summary>
        private const int WorkerKillWaitMs = 700;
        /// <summary>
        /// Guards worker path resolution in TryEnsureWorker. It is only taken inside OperationSync,
        /// so the lock order is OperationSync then Sync.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Held for the whole of TryRun. At most one worker runs at a time, and the stuck-PID check
        /// and its update are never interleaved.
        /// </summary>
        private static readonly object OperationSync = new object();
        // PID of a timed-out worker that could not be terminated. Further calls
        // are suppressed until that process has exited.
        private static int _stuckWorkerPid;

        /// <summary>
        /// Returns true only when the worker answered, and exists then tells whether the key is
        /// present. The worker must answer "1" or "0". Any other payload, "MISS" included, is a
        /// failure with reason set. timedOut comes straight from TryRun.
        /// </summary>
        internal static bool TryPlatformKeyExists(string keyName, out bool exists, out bool timedOut, out string reason)
        {
            exists = false;
            if (!TryRun("exists", keyName, null, out var payload, out timedOut, out reason)) return false;
            if (payload == "1") { exists = true; return true; }
            if (payload == "0") { exists = false; return true; }
            reason = "Platform key helper returned an invalid exists response.";
            return false;
        }

        /// <summary>
        /// Succeeds only on payload "1". "MISS" and any other payload count as an invalid create
        /// response.
        /// </summary>
        internal static bool TryCreatePlatformKey(string keyName, out bool timedOut, out string reason)
        {
            if (!TryRun("create", keyName, null, out var payload, out timedOut, out reason)) return false;
            if (payload == "1") return true;
            reason = "Platform key helper returned an invalid create response.";
            return false;
        }

        /// <summary>
        /// Fetches the key's public blob, which the worker returns as base64. "MISS" maps to a
        /// missing-key reason, and undecodable or empty base64 fails. publicBlob is null on every
        /// failure.
        /// </summary>
        internal static bool TryReadPlatformPublicBlob(string keyName, out byte[] publicBlob, out bool timedOut, out string reason)
        {
            publicBlob = null;
            if (!TryRun("info", keyName, null, out var payload, out timedOut, out reason)) return false;
            if (string.Equals(payload, "MISS", StringComparison.Ordinal))
            {
                reason = "Platform device key does not exist.";
                return false;
            }
            try
            {
                publicBlob = Convert.FromBase64String(payload ?? string.Empty);
                if (publicBlob.Length == 0)
                {
                    Array.Clear(publicBlob, 0, publicBlob.Length);
                    publicBlob = null;
                    reason = "Platform key helper returned an empty public key.";
                    return false;
                }
                return true;
            }
            catch
            {
                reason = "Platform key helper returned an invalid public key.";
                return false;
            }
        }

        /// <summary>
        /// Null data is sent as an empty array, which TryRun passes as "-". The signature comes
        /// back as base64 and is checked like the public blob: "MISS", empty or invalid base64 all
        /// fail and leave signature null.
        /// </summary>
        internal static bool TrySignPlatform(string keyName, byte[] data, out byte[] signature, out bool timedOut, out string reason)
        {
            signature = null;
            if (!TryRun("sign", keyName, data ?? new byte[0], out var payload, out timedOut, out reason)) return false;
            if (string.Equals(payload, "MISS", StringComparison.Ordinal))
            {
                reason = "Platform device key does not exist.";
                return false;
            }
            try
            {
                signature = Convert.FromBase64String(payload ?? string.Empty);
                if (signature.Length == 0)
                {
                    Array.Clear(signature, 0, signature.Length);
                    signature = null;
                    reason = "Platform key helper returned an empty signature.";
                    return false;
                }
                return true;
            }
            catch
            {
                reason = "Platform key helper returned an invalid signature.";
                return false;
            }
        }

        /// <summary>
        /// Shared runner for the four operations. It returns true with payload set for "OK|..."
        /// (the text after the prefix, possibly empty) and for "MISS". Every other outcome returns
        /// false with reason set. timedOut is true only when the worker ran past WorkerTimeoutMs.
        /// </summary>
        private static bool TryRun(
            string operation,
            string keyName,
            byte[] data,
            out string payload,
            out bool timedOut,
            out string reason)
        {
            payload = null;
            timedOut = false;
            reason = null;
            // Checked before any lock or process work, so a blank name never starts a worker.
            if (string.IsNullOrWhiteSpace(keyName))
            {
                reason = "Platform device key name is empty.";
                return false;
            }
            // A message-pumping STA thread would freeze for seconds while waiting here, so such
            // callers get an immediate temporary failure instead.
            if (IsLikelyWinFormsUiThread())
            {
                reason = "TEMP_UNAVAILABLE：界面线程不会等待 TPM Platform Crypto Provider。";
                return false;
            }
            lock (OperationSync)
            {
                // Must run before a new worker starts. While an earlier timed-out worker is still
                // alive, this call fails instead of launching a second one.
                if (!TryClearOrSuppressStuckWorker(out reason)) return false;
                string workerPath;
                if (!TryEnsureWorker(out workerPath, out reason)) return false;
                string resultDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Quantum", "RalriTro", "DeviceKey", "results");
                // A fresh name per call, as in the probe broker, so a late write from an earlier
                // worker is never read as this call's answer.
                string resultPath = Path.Combine(resultDir, Guid.NewGuid().ToString("N") + ".result");
                Process process = null;
                try
                {
                    // The folder is created on every call. The per-call file inside it is deleted
                    // in finally whatever the outcome.
                    Directory.CreateDirectory(resultDir);
                    // Key name and result path are sent as base64 of their UTF-8 bytes, so spaces
                    // or quotes in them cannot split the argument list.
                    string keyArg = EncodeText(keyName);
                    // "-" keeps the data argument present when there is no data. An empty string
                    // would vanish from the command line.
                    string dataArg = data == null || data.Length == 0 ? "-" : Convert.ToBase64String(data);
                    // Argument order is operation, result path, key name, data, then this
                    // process's PID, and the worker reads them in that order. Example: signing 3
                    // bytes gives "sign <b64 path> <b64 name> <b64 data> <pid>".
                    var psi = new ProcessStartInfo
                    {
                        FileName = workerPath,
                        Arguments = operation + " " + EncodeText(Path.GetFullPath(resultPath)) + " " + keyArg + " " + dataArg + " " + Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        WorkingDirectory = Path.GetDirectoryName(workerPath) ?? AppDomain.CurrentDomain.BaseDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    process = Process.Start(psi);
                    if (process == null)
                    {
                        reason = "TEMP_UNAVAILABLE：设备安全组件无法启动，可能被安全软件阻止。请使用官方安装器修复安装。";
                        return false;
                    }
                    // The result file is read only after the process exits. On timeout nothing is read.
                    if (!process.WaitForExit(WorkerTimeoutMs))
                    {
                        timedOut = true;
                        // If the worker has not exited within WorkerKillWaitMs, its PID is kept so
                        // TryClearOrSuppressStuckWorker blocks later calls until it exits. If the
                        // PID cannot be read, the field is set to 0 and nothing is suppressed.
                        if (!TryTerminate(process))
                        {
                            try { _stuckWorkerPid = process.Id; } catch { _stuckWorkerPid = 0; }
                            reason = "TEMP_UNAVAILABLE：TPM Platform Crypto Provider 超时，安全组件仍在退出；本次不会切换设备身份或要求重新登录。";
                        }
                        else
                        {
                            // A terminated worker clears the suppression, so the next call may
                            // start a fresh worker.
                            _stuckWorkerPid = 0;
                            reason = "TEMP_UNAVAILABLE：TPM Platform Crypto Provider 超时，隔离安全组件已终止；稍后可自动重试。";
                        }
                        return false;
                    }
                    string stdout = string.Empty;
                    string stderr = string.Empty;
                    // Read failures are swallowed. A missing result file leaves stdout empty, which
                    // falls into the no-result branch below, with stderr added when present.
                    try { stdout = File.ReadAllText(resultPath, Encoding.UTF8).Trim(); } catch { }
                    // Standard error is read only after exit and is used only in the no-result
                    // message.
                    try { stderr = process.StandardError.ReadToEnd().Trim(); } catch { }
                    if (string.IsNullOrWhiteSpace(stdout))
                    {
                        reason = "TEMP_UNAVAILABLE：设备安全组件被提前终止或未返回结果。ExitCode=" +
                                 SafeExitCode(process) + (string.IsNullOrWhiteSpace(stderr) ? "。" : "；" + stderr) +
                                 "可能被安全软件拦截，请使用官方安装器修复安装。";
                        return false;
                    }
                    // The comparison happens after Trim, so a trailing newline from the worker
                    // still matches exactly.
                    if (string.Equals(stdout, "MISS", StringComparison.Ordinal))
                    {
                        payload = "MISS";
                        return true;
                    }
                    if (stdout.StartsWith("ERR|", StringComparison.Ordinal))
                    {
                        // The text after "ERR|" is base64 of UTF-8. DecodeWorkerError falls back
                        // to a generic message when it does not decode.
                        reason = DecodeWorkerError(stdout.Substring(4));
                        return false;
                    }
                    if (!stdout.StartsWith("OK|", StringComparison.Ordinal))
                    {
                        reason = "Platform key helper returned an invalid response.";
                        return false;
                    }
                    // Example: "OK|1" gives payload "1". "OK|" gives an empty payload, which every
                    // public caller then rejects.
                    payload = stdout.Substring(3);
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception from directory creation, process start or the wait becomes a
                    // temporary failure. timedOut stays false here.
                    reason = "TEMP_UNAVAILABLE：设备安全组件运行失败：" + ex.Message;
                    return false;
                }
                finally
                {
                    // Runs on every path, timeouts included, so this call's result file does not
                    // outlive the call.
                    try { process?.Dispose(); } catch { }
                    SafeDelete(resultPath);
                }
            }
        }

        /// <summary>
        /// Resolves the worker executable through SaInstalledRuntimeLocator. It accepts the path
        /// only if the returned hash is exactly 64 characters; otherwise reason asks for a repair
        /// install. Nothing is cached, so resolution repeats on every call.
        /// </summary>
        private static bool TryEnsureWorker(out string workerPath, out string reason)
        {
            workerPath = null;
            reason = null;
            lock (Sync)
            {
                if (!SaInstalledRuntimeLocator.TryResolveVerified(
                        "Common\\SaDeviceKeyWorker.exe",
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
        /// True only when the current thread is STA and a WinForms message loop is running. Any
        /// exception counts as not a UI thread.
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
        /// Kills the process if it is still running, waits up to WorkerKillWaitMs and reports
        /// whether it has exited. A null process counts as terminated. Errors from Kill or the wait
        /// are ignored, and only the final HasExited check decides.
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
        /// Returns true and clears the record when no stuck PID is stored, or when that process has
        /// exited or can be killed now. ArgumentException (no such process) and
        /// InvalidOperationException also clear it. Any other error, or a process that still
        /// survives, leaves the PID recorded and fails the call.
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
                if (proc.HasExited || TryTerminate(proc))
                {
                    _stuckWorkerPid = 0;
                    return true;
                }
                reason = "TEMP_UNAVAILABLE：上一次设备密钥安全组件仍在退出，本次不会重复启动。";
                return false;
            }
            catch (ArgumentException) { _stuckWorkerPid = 0; return true; }
            catch (InvalidOperationException) { _stuckWorkerPid = 0; return true; }
            catch (Exception ex)
            {
                reason = "TEMP_UNAVAILABLE：无法确认上一次设备密钥安全组件状态：" + ex.Message;
                return false;
            }
            finally { try { proc?.Dispose(); } catch { } }
        }

        /// <summary>
        /// Returns base64 of the UTF-8 bytes, with null treated as an empty string. The byte buffer
        /// is zeroed after encoding.
        /// </summary>
        private static string EncodeText(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text ?? string.Empty);
            try { return Convert.ToBase64String(raw); }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        /// <summary>
        /// Decodes the worker's base64 UTF-8 error text and adds a prefix. Null decodes as empty,
        /// giving just the prefix. Bad base64 yields a fixed generic message.
        /// </summary>
        private static string DecodeWorkerError(string encoded)
        {
            try
            {
                byte[] raw = Convert.FromBase64String(encoded ?? string.Empty);
                try { return "Platform key helper: " + Encoding.UTF8.GetString(raw); }
                finally { Array.Clear(raw, 0, raw.Length); }
            }
            catch { return "Platform key helper returned an error."; }
        }

        /// <summary>
        /// Returns the exit code, or -1 if the process is null, still running or cannot be queried.
        /// </summary>
        private static int SafeExitCode(Process process)
        {
            try { return process != null && process.HasExited ? process.ExitCode : -1; }
            catch { return -1; }
        }

        /// <summary>
        /// Deletes the file if it exists and ignores every error, so cleanup inside finally never
        /// throws.
        /// </summary>
        private static void SafeDelete(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
