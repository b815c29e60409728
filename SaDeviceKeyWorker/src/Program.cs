/*
 * Runs one platform-key operation per process against the CNG platform crypto provider and reports
 * the outcome as a single line in a result file. Main checks five arguments (operation, Base64
 * UTF-8 result path, Base64 UTF-8 key name, Base64 payload, parent process id), starts a watchdog
 * tied to the parent, then dispatches to exists, create, info or sign. Replies are written through
 * SafeWriteResult as "OK|…", "MISS" or "ERR|" plus Base64 text, and the exit code separates
 * argument, operation and unexpected failures. Decoded inputs, exported blobs and signatures are
 * zeroed after use.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SaDeviceKeyWorker
{
    internal static class Program
    {
        private const string ProviderName = "Microsoft Platform Crypto Provider";

        private static int Main(string[] args)
        {
            string resultPath = null;
            try
            {
                // With the wrong argument count nothing is written, because the result path is not
                // decoded yet; the caller sees only exit code 64.
                if (args == null || args.Length != 5)
                {
                    return 64;
                }

                string operation = (args[0] ?? string.Empty).Trim();
                // A malformed Base64 path throws before resultPath is assigned, so the outer catch
                // returns 70 without writing a reply.
                resultPath = DecodeArg(args[1]);
                string keyName = DecodeArg(args[2]);
                string payload = args[3] ?? string.Empty;
                int parentPid;
                // The parent id is checked before the blank-path test, so with an empty result
                // path these error replies are silently dropped.
                if (!int.TryParse(args[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out parentPid) || parentPid <= 0)
                {
                    SafeWriteResult(resultPath, BuildError("BAD_PARENT_PID"));
                    return 65;
                }
                // The watchdog starts before any key work, so a key operation cannot keep running
                // after the parent is gone.
                if (!StartParentWatchdog(parentPid))
                {
                    SafeWriteResult(resultPath, BuildError("PARENT_NOT_ALIVE"));
                    return 65;
                }
                if (string.IsNullOrWhiteSpace(resultPath) || string.IsNullOrWhiteSpace(keyName))
                {
                    SafeWriteResult(resultPath, BuildError("BAD_ARGUMENT"));
                    return 65;
                }

                CngProvider provider = new CngProvider(ProviderName);

                // Operation names are compared exactly and case-sensitively after trimming.
                if (operation == "exists")
                {
                    bool exists = CngKey.Exists(keyName, provider);
                    SafeWriteResult(resultPath, exists ? "OK|1" : "OK|0");
                    return 0;
                }

                if (operation == "create")
                {
                    // Create is idempotent: an existing key is kept and still reported as OK|1.
                    if (!CngKey.Exists(keyName, provider))
                    {
                        try
                        {
                            CngKeyCreationParameters parameters = new CngKeyCreationParameters
                            {
                                Provider = provider,
                                ExportPolicy = CngExportPolicies.None,
                                KeyUsage = CngKeyUsages.Signing
                            };
                            // The key is persisted under keyName in the provider, non-exportable
                            // and limited to signing; the handle is disposed at once because only
                            // the stored key matters.
                            using (CngKey key = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, parameters))
                            {
                            }
                        }
                        catch (CryptographicException)
                        {
                            // The failure is ignored when the key exists afterwards, which covers
                            // the key appearing between the existence check and Create; otherwise
                            // it reaches the outer catch and exit code 70.
                            if (!CngKey.Exists(keyName, provider))
                            {
                                throw;
                            }
                        }
                    }
                    SafeWriteResult(resultPath, "OK|1");
                    return 0;
                }

                if (operation == "info")
                {
                    if (!CngKey.Exists(keyName, provider))
                    {
                        SafeWriteResult(resultPath, "MISS");
                        return 0;
                    }

                    byte[] publicBlob = null;
                    try
                    {
                        using (CngKey key = CngKey.Open(keyName, provider))
                        {
                            // Only the public part leaves the provider, as an ECC public blob.
                            publicBlob = key.Export(CngKeyBlobFormat.EccPublicBlob);
                        }
                        SafeWriteResult(resultPath, "OK|" + Convert.ToBase64String(publicBlob));
                        return 0;
                    }
                    finally
                    {
                        // Runs after the Base64 reply has been built, so zeroing does not affect
                        // the output.
                        if (publicBlob != null)
                        {
                            Array.Clear(publicBlob, 0, publicBlob.Length);
                        }
                    }
                }

                if (operation == "sign")
                {
                    if (!CngKey.Exists(keyName, provider))
                    {
                        SafeWriteResult(resultPath, "MISS");
                        return 0;
                    }

                    // A blank payload or "-" gives an empty message, which is still signed.
                    byte[] dataToSign = DecodeBytes(payload);
                    byte[] signature = null;
                    try
                    {
                        using (CngKey key = CngKey.Open(keyName, provider))
                        using (ECDsaCng ecdsa = new ECDsaCng(key))
                        {
                            // The data is hashed with SHA-256 before signing.
                            ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                            signature = ecdsa.SignData(dataToSign ?? new byte[0]);
                        }
                        SafeWriteResult(resultPath, "OK|" + Convert.ToBase64String(signature ?? new byte[0]));
                        return 0;
                    }
                    finally
                    {
                        if (dataToSign != null)
                        {
                            Array.Clear(dataToSign, 0, dataToSign.Length);
                        }
                        if (signature != null)
                        {
                            Array.Clear(signature, 0, signature.Length);
                        }
                    }
                }

                // Any other operation name ends with exit code 66.
                SafeWriteResult(resultPath, BuildError("UNKNOWN_OPERATION"));
                return 66;
            }
            catch (Exception ex)
            {
                // The exception type name and message are Base64-encoded so separators and line
                // breaks in the message cannot break the one-line reply format.
                SafeWriteResult(resultPath, BuildError(ex.GetType().Name + ":" + ex.Message));
                return 70;
            }
        }

        /// <summary>
        /// Returns false when the id is unknown, the parent has already exited or any lookup step
        /// throws; the parent handle is then disposed here.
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

                // From here the thread owns the parent handle and disposes it once the parent has
                // exited.
                Thread watchdog = new Thread(delegate ()
                {
                    // Polled: under Mono WaitForExit returns at once for a process that is not
                    // this one's child.
                    try { while (!parent.HasExited) Thread.Sleep(250); } catch { }
                    try { parent.Dispose(); } catch { }
                    try
                    {
                        // FailFast ends the process at once, without running finally blocks;
                        // Exit(91) is the fallback if it throws.
                        Environment.FailFast("Parent Mission Planner exited during platform-key operation.");
                    }
                    catch
                    {
                        Environment.Exit(91);
                    }
                });
                // Background, so the thread does not keep the process alive after Main returns.
                watchdog.IsBackground = true;
                watchdog.Name = "SaDeviceKeyParentWatchdog";
                watchdog.Start();
                return true;
            }
            catch
            {
                try { if (parent != null) { parent.Dispose(); } } catch { }
                return false;
            }
        }

        /// <summary>
        /// Blank input gives an empty string; otherwise Base64 is decoded to bytes and then read as
        /// UTF-8, so "YQ==" becomes "a".
        /// </summary>
        private static string DecodeArg(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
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
        /// Bad Base64 throws FormatException, which Main turns into an ERR reply with exit code 70.
        /// </summary>
        private static byte[] DecodeBytes(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "-")
            {
                return new byte[0];
            }
            return Convert.FromBase64String(value);
        }

        /// <summary>
        /// Null text is reported as "UNKNOWN"; for example "A" becomes "ERR|QQ==".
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
        /// Writes to a uniquely named temp file beside the target and then moves it into place, so
        /// a reader never sees partial text. The file is UTF-8 without a byte-order mark, and every
        /// failure is swallowed.
        /// </summary>
        private static void SafeWriteResult(string path, string text)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            string tempPath = null;
            try
            {
                string fullPath = Path.GetFullPath(path);
                string directory = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                tempPath = fullPath + ".tmp." + Guid.NewGuid().ToString("N");
                File.WriteAllText(tempPath, text ?? string.Empty, new UTF8Encoding(false));
                // The old result is deleted first so the move has a free destination; for a moment
                // between these steps no result file exists.
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
                File.Move(tempPath, fullPath);
                // Clearing tempPath marks success, so the finally block does not delete the file
                // that was just moved.
                tempPath = null;
            }
            catch
            {
            }
            finally
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(tempPath) && File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
