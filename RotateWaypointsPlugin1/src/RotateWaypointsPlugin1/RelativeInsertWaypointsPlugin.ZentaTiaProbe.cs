/*
 * The code does two jobs: it self-checks a native DLL in the application base directory, and it
 * manages the plugin's own entries on Mission Planner's top menu bar. The probe runs its checks in
 * a fixed order (path containment, existence, reparse point, then either a hash pin or an
 * Authenticode chain with an optional thumbprint pin, then PE machine type against process
 * bitness). It then loads the library, looks up eight exports and frees it again, writing every
 * step into a text report. The top-bar part saves chosen tool ids to a text file, matches menu
 * items to TopBarToolDefinitions by tag or caption, checks a selection against a count limit and a
 * measured width budget, and creates, shows or hides items before passing the visible set to
 * SaPluginActivationController. IsToolDefinitionItem drives lookup, insert position, width
 * measurement and renaming, so changing it changes all of them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using GMap.NET.WindowsForms;
using GMap.NET;
using GMap.NET.WindowsForms.Markers;
using GMap.NET.WindowsForms.ToolTips;
using MissionPlanner;
using MissionPlanner.Utilities;
using MissionPlanner.Plugin;
using MissionPlanner.Controls.PreFlight;
using static MissionPlanner.Controls.MainSwitcher;
using MissionPlanner.Controls.Icon;
using System.Drawing.Imaging;
using System.Security.Cryptography.X509Certificates;

namespace RotateWaypointsPlugin1
{
    public partial class RelativeInsertWaypointsPlugin : MissionPlanner.Plugin.Plugin
    {
        /// <summary>
        /// Runs the whole self-check on ZentaTia.dll and returns true only if every gate passes.
        /// The file must sit in BaseDirectory, match the pinned hash or carry a chained signature,
        /// not have a known bitness mismatch, load, and resolve all eight exports. The finally
        /// block below frees the module on every path, so a true result does not leave the library
        /// loaded.
        /// </summary>
        private static bool ProbeZentaTia(out string report)
        {
            // 生成并返回详细报告（在对话框中展示以辅助调试）
            var sb = new StringBuilder();
            // If BaseDirectory were null, the empty string reaches Path.GetFullPath below, which
            // throws; the outer catch then returns false with the exception text in the report.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            string dllName = "ZentaTia.dll";
            string dllPath = Path.Combine(baseDir, dllName);
            // dllPath 经下方 GetFullPath + StartsWith 校验，仅允许 BaseDirectory 下的 ZentaTia.dll
            sb.AppendLine("【ZentaTia.dll 深度自检（Hardened）】");
            sb.AppendLine("BaseDirectory: " + baseDir);
            sb.AppendLine("目标 DLL: " + dllPath);
            try
            {
                // Normalize and verify dllPath is inside baseDir
                string normalizedBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string normalizedDll = Path.GetFullPath(dllPath);
                sb.AppendLine("规范化 Base: " + normalizedBase);
                sb.AppendLine("规范化 Dll : " + normalizedDll);
                // Ordinal ignore-case follows Windows path comparison. The DLL path is the base
                // plus a fixed file name, so this fails only if GetFullPath resolves the two
                // differently.
                if (!normalizedDll.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
                {
                    sb.AppendLine("安全校验失败：DLL 不在受信任目录下（仅允许 BaseDirectory）。");
                    report = sb.ToString();
                    return false;
                }
                // Existence is checked on the normalized path, the same string that every later
                // step hashes, reads and loads.
                if (!File.Exists(normalizedDll))
                {
                    sb.AppendLine("结论：未找到 DLL。");
                    report = sb.ToString();
                    return false;
                }
                // Reparse point / symlink 检测
                try
                {
                    // The reparse-point attribute covers symbolic links and junctions. A file
                    // carrying it is refused outright, whatever its target would have scored on
                    // the later checks.
                    var attrs = new FileInfo(normalizedDll).Attributes;
                    if ((attrs & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        sb.AppendLine("安全校验失败：目标 DLL 为重解析点/符号链接，拒绝加载。");
                        report = sb.ToString();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Not being able to read the attributes is only noted in the report; the probe
                    // goes on to the next check instead of failing.
                    sb.AppendLine("注意：无法检测重解析点属性：" + ex.GetType().Name + " - " + ex.Message);
                }
                // Strict hash pinning (最高安全模式): environment variable RELATIVE_INSERT_ZENTATIA_HASH
                string pinned = Environment.GetEnvironmentVariable("RELATIVE_INSERT_ZENTATIA_HASH");
                // A non-empty pin replaces the signature check completely, because the signature
                // block below runs only when this variable is null or empty.
                if (!string.IsNullOrEmpty(pinned))
                {
                    try
                    {
                        using (var fs = File.OpenRead(normalizedDll))
                        using (var sha = System.Security.Cryptography.SHA256.Create())
                        {
                            // The hash covers every byte of the file, so any change, including to
                            // an embedded signature, produces a different value.
                            var computed = sha.ComputeHash(fs);
                            // BitConverter yields uppercase pairs joined by dashes, such as
                            // "AB-CD"; removing the dashes and lowercasing gives 64 plain hex
                            // characters for SHA-256.
                            var hex = BitConverter.ToString(computed).Replace("-", "").ToLowerInvariant();
                            // The expected value is normalized the same way, so "AB-CD EF" and
                            // "abcdef" compare equal. Other separators, such as colons, are left
                            // in place and cause a mismatch.
                            var expected = pinned.Replace("-", "").Replace(" ", "").ToLowerInvariant();
                            sb.AppendLine("检测到环境变量要求的哈希: " + expected);
                            sb.AppendLine("实际文件哈希: " + hex);
                            if (!string.Equals(hex, expected, StringComparison.OrdinalIgnoreCase))
                            {
                                sb.AppendLine("结论：文件哈希与期望值不匹配，拒绝加载（最高安全模式）。");
                                report = sb.ToString();
                                return false;
                            }
                            sb.AppendLine("哈希匹配：通过白名单哈希校验。");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any I/O or cryptographic error while hashing counts as a failed pin, not
                        // as a skipped check.
                        sb.AppendLine("哈希校验失败： " + ex.GetType().Name + " - " + ex.Message);
                        report = sb.ToString();
                        return false;
                    }
                } else {
                    sb.AppendLine("未设置强制哈希白名单（RELATIVE_INSERT_ZENTATIA_HASH），将继续进行签名校验作为次优策略。");
                }
                // Without a pinned hash, a valid Authenticode signature and certificate chain is always required.
                bool allowUnsigned = string.Equals(Environment.GetEnvironmentVariable("RELATIVE_INSERT_ALLOW_UNSIGNED_ZENTATIA"), "1", StringComparison.Ordinal);
                allowUnsigned = false;
                // The signature branch passes only when both signedByX509 and chainOk end up true.
                bool signedByX509 = false;
                bool chainOk = false;
                X509Certificate2 signerCert = null;
                if (string.IsNullOrEmpty(pinned))
                {
                    try
                    {
                        // This only extracts the signer certificate embedded in the file; trust is
                        // decided by the chain build below. An unsigned file raises
                        // CryptographicException, which the first catch treats as not signed.
                        var cert = X509Certificate.CreateFromSignedFile(normalizedDll);
                        if (cert != null)
                        {
                            signedByX509 = true;
                            try
                            {
                                signerCert = new X509Certificate2(cert);
                                using (var chain = new X509Chain())
                                {
                                    // Revocation is not checked, so the build makes no network
                                    // lookup. With no relaxed verification flags, an expired
                                    // certificate or an untrusted root makes Build return false.
                                    chain.ChainPolicy = new X509ChainPolicy()
                                    {
                                        RevocationMode = X509RevocationMode.NoCheck,
                                        RevocationFlag = X509RevocationFlag.ExcludeRoot,
                                        VerificationFlags = X509VerificationFlags.NoFlag
                                    };
                                    chainOk = chain.Build(signerCert);
                                    sb.AppendLine("签名证书 Subject=" + signerCert.Subject + ", Issuer=" + signerCert.Issuer + ", 验证=" + chainOk.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                sb.AppendLine("证书链验证异常: " + ex.GetType().Name + " - " + ex.Message);
                                chainOk = false;
                            }
                        }
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        // An unsigned file adds no report line here; it falls through to the
                        // rejection below with signedByX509 false.
                        signedByX509 = false;
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine("签名检查异常: " + ex.GetType().Name + " - " + ex.Message);
                        signedByX509 = false;
                    }
                    // Thumbprint pinning (optional via env RELATIVE_INSERT_CERT_THUMBPRINT)
                    var thumb = Environment.GetEnvironmentVariable("RELATIVE_INSERT_CERT_THUMBPRINT") ?? "";
                    // The thumbprint list is comma-separated, with spaces removed and letters
                    // uppercased. For example " ab12 , CD34" becomes AB12 and CD34.
                    string[] expectedThumbs = new string[0];
                    if (!string.IsNullOrWhiteSpace(thumb))
                    {
                        expectedThumbs = thumb.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < expectedThumbs.Length; i++)
                            expectedThumbs[i] = expectedThumbs[i].Replace(" ", "").ToUpperInvariant();
                    }
                    // A missing signature or a failed chain leads here; while allowUnsigned is
                    // false, the branch returns false.
                    if (!signedByX509 || !chainOk)
                    {
                        if (!allowUnsigned)
                        {
                            sb.AppendLine("签名校验失败或缺失，且未设置允许未签名环境变量，拒绝加载。");
                            report = sb.ToString();
                            return false;
                        }
                        sb.AppendLine("警告：签名缺失或验证失败，但因环境变量允许而继续（不推荐）。");
                    }
                    else if (expectedThumbs.Length > 0)
                    {
                        // Thumbprint is the certificate's hex digest. Normalizing it the same way
                        // as the list entries lets the comparison ignore spacing and case.
                        var actualThumb = (signerCert != null && signerCert.Thumbprint != null) ? signerCert.Thumbprint.Replace(" ", "").ToUpperInvariant() : "";
                        bool ok = false;
                        for (int i = 0; i < expectedThumbs.Length; i++)
                        {
                            if (string.Equals(actualThumb, expectedThumbs[i], StringComparison.OrdinalIgnoreCase)) { ok = true; break; }
                        }
                        if (!ok)
                        {
                            sb.AppendLine("证书指纹不在白名单，拒绝加载。期望之一=" + string.Join(",", expectedThumbs) + " 实际=" + actualThumb);
                            report = sb.ToString();
                            return false;
                        }
                        else
                        {
                            sb.AppendLine("证书指纹匹配白名单（pinning）。");
                        }
                    }
                    else
                    {
                        sb.AppendLine("签名校验通过（证书链可信）。");
                    }
                }
                // 改进位数检测：直接读取 PE COFF Machine 字段以确定 x86/x64（不依赖额外依赖）
                string fileBitness = "Unknown";
                try
                {
                    using (var fs = File.OpenRead(normalizedDll))
                    using (var br = new BinaryReader(fs))
                    {
                        // 64 bytes is the DOS header size, the least that can hold the MZ
                        // signature and the 4-byte PE header offset stored at 0x3C.
                        if (fs.Length < 64) { fileBitness = "Unknown(too small)"; }
                        else if (br.ReadUInt16() != 0x5A4D) { fileBitness = "Unknown(MZ?)"; }
                        else
                        {
                            fs.Seek(0x3C, SeekOrigin.Begin);
                            int peOffset = br.ReadInt32();
                            // The +6 covers the 4-byte PE signature plus the 2-byte Machine field
                            // read next. A file of 0x100 bytes with offset 0xFC would fail here.
                            if (peOffset <= 0 || peOffset + 6 > fs.Length) { fileBitness = "Unknown(bad PE offset)"; }
                            else
                            {
                                fs.Seek(peOffset, SeekOrigin.Begin);
                                uint sig = br.ReadUInt32();
                                if (sig != 0x00004550) { fileBitness = "Unknown(PE?)"; }
                                else
                                {
                                    // The COFF Machine field directly follows the PE signature.
                                    // Values other than the two handled here, such as ARM64, are
                                    // reported in hex and allowed through.
                                    ushort machine = br.ReadUInt16();
                                    switch (machine)
                                    {
                                        case 0x8664: fileBitness = "x64"; break;
                                        case 0x014C: fileBitness = "x86"; break;
                                        default: fileBitness = "Unknown(0x" + machine.ToString("X4") + ")"; break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    fileBitness = "Unknown(" + ex.GetType().Name + ")";
                }
                sb.AppendLine("DLL 位数: " + fileBitness);
                // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
                string procBitness = IntPtr.Size == 8 ? "x64" : "x86";
                sb.AppendLine("当前进程位数: " + procBitness);
                if (fileBitness == "x86" || fileBitness == "x64")
                {
                    if (!string.Equals(fileBitness, procBitness, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.AppendLine("结论：位数不匹配（请使用与进程位数一致的 DLL）。");
                        report = sb.ToString();
                        return false;
                    }
                }
                // 尝试防止加载目录劫持（在支持的平台上设置安全搜索）
                // 优先用 NativeLibrary 托管句柄（运行时管理生命周期），失败则回退到 LoadLibraryEx/LoadLibrary。
                bool defaultDirsSet = false;
                try
                {
                    try
                    {
                        // SetDefaultDllDirectories changes the process-wide default search order,
                        // not just this load, and the change stays in effect after the probe
                        // returns.
                        defaultDirsSet = SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
                        sb.AppendLine("SetDefaultDllDirectories -> " + defaultDirsSet.ToString());
                    }
                    catch (EntryPointNotFoundException)
                    {
                        sb.AppendLine("SetDefaultDllDirectories 不可用（旧平台），将尽力使用 LoadLibraryEx 或回退策略。");
                        defaultDirsSet = false;
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine("调用 SetDefaultDllDirectories 异常: " + ex.GetType().Name + " - " + ex.Message);
                    defaultDirsSet = false;
                }
                // These three are declared outside the try so the finally block can tell which API
                // loaded the module and free it with the matching call.
                IntPtr hmod = IntPtr.Zero;
                bool usedNativeLibraryManaged = false;
                Type nlType = null;
                try
                {
                    // Try NativeLibrary first
                    try
                    {
                        // NativeLibrary is found by reflection. Where the runtime cannot resolve
                        // the type, GetType returns null and control goes straight to the
                        // LoadLibraryEx fallback.
                        nlType = Type.GetType("System.Runtime.InteropServices.NativeLibrary");
                        if (nlType != null)
                        {
                            MethodInfo tryLoad = nlType.GetMethod("TryLoad", new Type[] { typeof(string), typeof(IntPtr).MakeByRefType() });
                            if (tryLoad != null)
                            {
                                // Invoke writes the out parameter back into the args array, which
                                // is why the handle is read from args[1] after the call.
                                object[] args = new object[] { normalizedDll, IntPtr.Zero };
                                if ((bool)tryLoad.Invoke(null, args))
                                {
                                    hmod = (IntPtr)args[1];
                                    usedNativeLibraryManaged = true;
                                    sb.AppendLine("使用 NativeLibrary.TryLoad 成功加载（由运行时管理）。");
                                }
                            }
                            if (!usedNativeLibraryManaged)
                            {
                                // If TryLoad returned false, Load is tried next. An exception from
                                // Load reaches the catch below, wrapped by reflection, and the
                                // probe moves on to LoadLibraryEx.
                                MethodInfo load = nlType.GetMethod("Load", new Type[] { typeof(string) });
                                if (load != null)
                                {
                                    object result = load.Invoke(null, new object[] { normalizedDll });
                                    if (result is IntPtr)
                                    {
                                        IntPtr loaded = (IntPtr)result;
                                        if (loaded != IntPtr.Zero)
                                        {
                                            hmod = loaded;
                                            usedNativeLibraryManaged = true;
                                            sb.AppendLine("使用 NativeLibrary.Load 成功加载（由运行时管理）。");
                                        }
                                    }
                                }
                            }
                            // A successful managed load ends here either way; the finally block
                            // still runs after these returns and frees hmod.
                            if (usedNativeLibraryManaged && hmod != IntPtr.Zero)
                            {
                                // This export list is repeated for the LoadLibraryEx path below;
                                // both copies must list the same names or the two paths will judge
                                // the same DLL differently.
                                var nativeExports = new string[] { "SA_Init", "SA_CollectAnchors", "SA_Free", "SA_ComputeHWID", "SA_AntiDebugScore", "SA_SelfCheck", "SA_SealInner", "SA_DecryptCascade" };
                                var nativeMissing = new List<string>();
                                foreach (var fn in nativeExports)
                                {
                                    // The NativeLibrary handle is passed straight to
                                    // GetProcAddress as a module handle.
                                    if (GetProcAddress(hmod, fn) == IntPtr.Zero) nativeMissing.Add(fn);
                                }
                                if (nativeMissing.Count > 0)
                                {
                                    sb.AppendLine("通过 NativeLibrary 加载，但以下导出缺失：");
                                    foreach (var m in nativeMissing) sb.AppendLine(" - " + m);
                                    MethodInfo free = nlType.GetMethod("Free", new Type[] { typeof(IntPtr) });
                                    try
                                    {
                                        free?.Invoke(null, new object[] { hmod });
                                    }
                                    catch (Exception fex)
                                    {
                                        sb.AppendLine("NativeLibrary.Free 调用异常: " + fex.GetType().Name + " - " + fex.Message);
                                    }
                                    report = sb.ToString();
                                    return false;
                                }
                                sb.AppendLine("通过 NativeLibrary 成功加载且导出完整。");
                                report = sb.ToString();
                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reflection or load errors here are only logged. hmod is still zero
                        // unless a handle was already returned, and execution continues into the
                        // LoadLibraryEx fallback.
                        sb.AppendLine("尝试使用 NativeLibrary 失败（回退到 LoadLibrary），原因: " + ex.GetType().Name + " - " + ex.Message);
                    }
                    // LoadLibraryEx fallback with flags
                    try
                    {
                        try
                        {
                            // The flags add LOAD_LIBRARY_SEARCH_DEFAULT_DIRS to one further bit
                            // given as a literal. The full normalized path is passed, so the DLL
                            // itself is not searched for.
                            uint flags = LOAD_LIBRARY_SEARCH_DEFAULT_DIRS | 0x100;
                            hmod = LoadLibraryEx(normalizedDll, IntPtr.Zero, flags);
                            if (hmod != IntPtr.Zero)
                                sb.AppendLine("使用 LoadLibraryEx 成功加载（flags=" + flags.ToString() + "）。");
                        }
                        catch (EntryPointNotFoundException)
                        {
                            // EntryPointNotFoundException means the platform lacks LoadLibraryEx;
                            // plain LoadLibrary is then called with the same full path.
                            sb.AppendLine("LoadLibraryEx 不可用（旧平台），回退到 LoadLibrary。");
                            hmod = LoadLibrary(normalizedDll);
                            if (hmod != IntPtr.Zero)
                                sb.AppendLine("使用 LoadLibrary 加载成功（回退）。");
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine("LoadLibraryEx 调用异常: " + ex.GetType().Name + " - " + ex.Message);
                            hmod = LoadLibrary(normalizedDll);
                            if (hmod != IntPtr.Zero)
                                sb.AppendLine("使用 LoadLibrary 加载成功（回退）。");
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine("加载模块时异常: " + ex.GetType().Name + " - " + ex.Message);
                        report = sb.ToString();
                        return false;
                    }
                    // This is reached when every loader returned zero without throwing; the
                    // reported code comes from the last native call made.
                    if (hmod == IntPtr.Zero)
                    {
                        int err = Marshal.GetLastWin32Error();
                        sb.AppendLine("LoadLibrary 失败，GetLastError=" + err);
                        report = sb.ToString();
                        return false;
                    }
                    var exports = new string[] { "SA_Init", "SA_CollectAnchors", "SA_Free", "SA_ComputeHWID", "SA_AntiDebugScore", "SA_SelfCheck", "SA_SealInner", "SA_DecryptCascade" };
                    var missing = new List<string>();
                    foreach (var fn in exports)
                    {
                        if (GetProcAddress(hmod, fn) == IntPtr.Zero) missing.Add(fn);
                    }
                    if (missing.Count > 0)
                    {
                        sb.AppendLine("已加载 DLL，但以下导出缺失：");
                        foreach (var m in missing) sb.AppendLine(" - " + m);
                        report = sb.ToString();
                        return false;
                    }
                    else
                    {
                        sb.AppendLine("已成功加载 DLL，且导出完整。");
                        // Even after a passing probe, initialisation can still fail later for
                        // reasons this check does not cover; the hint goes into the report for the
                        // dialog.
                        sb.AppendLine("提示：若后续 SA_Init 仍失败，可能需 vendor 公钥 BLOB（例如 sa_vendor_pubkey.blob）。");
                        report = sb.ToString();
                        return true;
                    }
                }
                finally
                {
                    try
                    {
                        // The free call matches the loader: NativeLibrary.Free for a
                        // runtime-managed handle, FreeLibrary otherwise. Nothing is freed when no
                        // handle was obtained.
                        if (hmod != IntPtr.Zero)
                        {
                            if (usedNativeLibraryManaged && nlType != null)
                            {
                                MethodInfo free = nlType.GetMethod("Free", new Type[] { typeof(IntPtr) });
                                try
                                {
                                    free?.Invoke(null, new object[] { hmod });
                                    sb.AppendLine("已通过 NativeLibrary.Free 卸载模块（如运行时支持）。");
                                }
                                catch (Exception fex)
                                {
                                    sb.AppendLine("尝试调用 NativeLibrary.Free 时异常: " + fex.GetType().Name + " - " + fex.Message);
                                    try
                                    {
                                        // If NativeLibrary.Free throws, the same handle is
                                        // released with FreeLibrary instead, and the Win32 error
                                        // code is logged on failure.
                                        if (!FreeLibrary(hmod))
                                        {
                                            int ferr = Marshal.GetLastWin32Error();
                                            sb.AppendLine("警告：FreeLibrary 返回失败, GetLastWin32Error=" + ferr);
                                        }
                                        else
                                        {
                                            sb.AppendLine("已通过 FreeLibrary 卸载模块（回退）。");
                                        }
                                    }
                                    catch (Exception lex)
                                    {
                                        sb.AppendLine("警告：FreeLibrary 回退时异常：" + lex.GetType().Name + " - " + lex.Message);
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    bool freed = FreeLibrary(hmod);
                                    if (!freed)
                                    {
                                        int ferr = Marshal.GetLastWin32Error();
                                        sb.AppendLine("警告：FreeLibrary 返回失败，GetLastWin32Error=" + ferr);
                                    }
                                    else
                                    {
                                        sb.AppendLine("已释放 DLL 句柄（FreeLibrary 成功）。");
                                    }
                                }
                                catch (Exception fex)
                                {
                                    sb.AppendLine("警告：释放 DLL 句柄异常：" + fex.GetType().Name + " - " + fex.Message);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors while releasing are only appended to the report. The return value
                        // was already set by the try block and is unchanged.
                        sb.AppendLine("释放句柄时发生异常：" + ex.GetType().Name + " - " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled by an inner step, such as from GetFullPath, makes the
                // probe return false with the exception type and message appended.
                sb.AppendLine("异常：" + ex.GetType().Name + " - " + ex.Message);
                report = sb.ToString();
                return false;
            }
        }

        /// <summary>
        /// The preference directory is created on every call. Any failure, such as an unavailable
        /// profile folder or denied access, returns null, which the load and save methods below
        /// treat as no file.
        /// </summary>
        private static string GetTopBarPreferencePath()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RotateWaypointsPlugin1");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "topbar-tools.txt");
            }
            catch
            {
                return null;
            }
        }

        private static HashSet<string> LoadTopBarSelection(out bool hasSavedPreference)
        {
            // hasSavedPreference becomes true as soon as the file exists, even if no line in it
            // names a known tool. This lets callers tell an explicitly empty selection from no
            // file at all.
            hasSavedPreference = false;
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = GetTopBarPreferencePath();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return result;

                hasSavedPreference = true;
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string id = (raw ?? string.Empty).Trim();
                    // Lines that don't match a known definition id are dropped. The id is stored
                    // as written in the file, but the set is case-insensitive, so duplicate lines
                    // in any casing collapse to one.
                    if (TopBarToolDefinitions.Any(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)))
                        result.Add(id);
                }
            }
            catch
            {
                // Ignore corrupted preference files and fall back to defaults.
            }
            return result;
        }

        private static bool SaveTopBarSelection(IEnumerable<string> selectedIds)
        {
            try
            {
                string path = GetTopBarPreferencePath();
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                // A null argument gives an empty set, which writes an empty file; that later loads
                // back as a saved but empty selection.
                var selected = new HashSet<string>(selectedIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                // Ids are written in TopBarToolDefinitions order, not in the order passed in, and
                // unknown ids are dropped, so the file always holds known ids.
                string[] ordered = TopBarToolDefinitions
                    .Where(d => selected.Contains(d.Id))
                    .Select(d => d.Id)
                    .ToArray();
                File.WriteAllLines(path, ordered, Encoding.UTF8);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string NormalizeTopBarText(string text)
        {
            // Removes ASCII spaces and turns the fullwidth plus into an ASCII plus, so "A ＋ B"
            // becomes "A+B". The final Trim only strips remaining whitespace such as tabs.
            return (text ?? string.Empty).Replace(" ", string.Empty).Replace("＋", "+").Trim();
        }

        private static bool IsToolDefinitionItem(ToolStripItem item, TopBarToolDefinition definition)
        {
            if (item == null || definition == null)
                return false;

            try
            {
                // A tag of prefix plus id is the primary match; it survives caption changes
                // because NormalizeManagedTopBarItem writes the tag.
                if (string.Equals(item.Tag as string, TopBarItemTagPrefix + definition.Id, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }

            string currentText = NormalizeTopBarText(item.Text);
            string definitionText = NormalizeTopBarText(definition.Text);
            // The caption comparison lets this code claim items that lack the tag but show the
            // same text after normalization.
            if (string.Equals(currentText, definitionText, StringComparison.OrdinalIgnoreCase))
                return true;

            // Two ids also accept extra captions, so items labelled with those captions are
            // claimed and then renamed to the definition text by NormalizeManagedTopBarItem.
            if (string.Equals(definition.Id, "tool.azimuth-distance", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(currentText, NormalizeTopBarText("航点生成工具"), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(currentText, NormalizeTopBarText("航点生成"), StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(definition.Id, "tool.rotate", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(currentText, NormalizeTopBarText("航点规划工具"), StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        private static void NormalizeManagedTopBarItem(ToolStripItem item, TopBarToolDefinition definition)
        {
            if (item == null || definition == null)
                return;

            // Each property is set in its own try, so a failure on one does not stop the rest.
            // Writing the tag means later lookups match by tag even if the caption changes.
            try { item.Text = definition.Text; } catch { }
            try { item.ForeColor = Color.White; } catch { }
            try { item.BackColor = Color.Transparent; } catch { }
            try { item.Tag = TopBarItemTagPrefix + definition.Id; } catch { }
            try { SaPluginActivationController.PromoteTopBarItem(item); } catch { }
        }

        /// <summary>
        /// Every definition is tested against every menu item. Matching items are rewritten to the
        /// managed form, and all errors are swallowed, so it can run while MainV2 or its menu is
        /// still null.
        /// </summary>
        private void NormalizeExistingTopBarItemsNoThrow()
        {
            try
            {
                var items = MissionPlanner.MainV2.instance?.MainMenu?.Items;
                if (items == null)
                    return;

                foreach (var definition in TopBarToolDefinitions)
                {
                    foreach (ToolStripItem item in items)
                    {
                        if (IsToolDefinitionItem(item, definition))
                            NormalizeManagedTopBarItem(item, definition);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first matching item in menu order, or null if the menu is missing, nothing
        /// matches, or enumeration throws.
        /// </summary>
        private ToolStripItem FindTopBarToolItem(TopBarToolDefinition definition)
        {
            try
            {
                var items = MissionPlanner.MainV2.instance?.MainMenu?.Items;
                if (items == null)
                    return null;

                foreach (ToolStripItem item in items)
                {
                    if (IsToolDefinitionItem(item, definition))
                        return item;
                }
            }
            catch
            {
            }

            return null;
        }

        private HashSet<string> GetCurrentVisibleTopBarSelection()
        {
            var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var definition in TopBarToolDefinitions)
            {
                var item = FindTopBarToolItem(definition);
                // An item counts as visible only by the controller's configured visibility, not by
                // the item's own Visible property.
                if (item != null && SaPluginActivationController.GetConfiguredTopBarVisibility(item))
                    visible.Add(definition.Id);
            }
            return visible;
        }

        private int GetManagedInsertIndex(ToolStripItemCollection items)
        {
            if (items == null)
                return 0;

            // The search starts at -1, so with no managed item the result is 0, the front of the
            // menu. With managed items at indexes 3 and 5 of 8, the result is 6.
            int lastManagedIndex = -1;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (TopBarToolDefinitions.Any(d => IsToolDefinitionItem(item, d)))
                    lastManagedIndex = i;
            }

            // Math.Min keeps the index within 0..Count, which is the valid range for
            // ToolStripItemCollection.Insert.
            return Math.Min(items.Count, lastManagedIndex + 1);
        }

        private bool ValidateTopBarSelection(IEnumerable<string> selectedIds, out string error)
        {
            error = null;
            var selected = new HashSet<string>(selectedIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // The count limit is checked first and applies even when the width check below is
            // skipped.
            if (selected.Count > TopBarManagedToolLimit)
            {
                error = "顶部栏最多显示 " + TopBarManagedToolLimit + " 个业务工具。";
                return false;
            }

            try
            {
                var menu = MissionPlanner.MainV2.instance?.MainMenu;
                // When the menu is missing or narrower than 420 pixels, the width budget is not
                // checked and any selection within the count limit passes.
                if (menu == null || menu.ClientSize.Width < 420)
                    return true;

                // Fixed width sums only visible, unmanaged items. An item with no laid-out width
                // falls back to its preferred size, so hidden managed items don't take space.
                int fixedWidth = 0;
                foreach (ToolStripItem item in menu.Items)
                {
                    if (TopBarToolDefinitions.Any(d => IsToolDefinitionItem(item, d)))
                        continue;
                    if (!item.Visible)
                        continue;
                    int width = item.Width;
                    if (width <= 0)
                        width = item.GetPreferredSize(Size.Empty).Width;
                    fixedWidth += Math.Max(0, width);
                }

                int selectedWidth = 0;
                foreach (var definition in TopBarToolDefinitions)
                {
                    if (!selected.Contains(definition.Id))
                        continue;
                    // Each selected tool is estimated as its measured caption plus 24 pixels of
                    // padding; a 60-pixel caption counts as 84.
                    selectedWidth += TextRenderer.MeasureText(definition.Text, menu.Font).Width + 24;
                }

                const int rightReserve = 360;
                // For a 1000-pixel menu the budget is 964. Fixed items of 700 plus two tools of
                // 124 give 948 and pass; a third tool of 124 brings the total to 1072 and fails.
                int availableWidth = Math.Max(rightReserve, menu.ClientSize.Width - 36);
                if (fixedWidth + selectedWidth > availableWidth)
                {
                    error = "当前 Mission Planner 顶部栏可用空间不足。请少选一个工具，避免挤乱原始布局。";
                    return false;
                }
            }
            catch
            {
            }

            // A measurement exception in the try lands in the empty catch, so the selection is
            // accepted rather than rejected.
            return true;
        }

        private ToolStripMenuItem CreateManagedTopBarItem(TopBarToolDefinition definition)
        {
            var item = new ToolStripMenuItem(definition.Text);
            item.AutoSize = true;
            item.ForeColor = Color.White;
            item.BackColor = Color.Transparent;
            item.Tag = TopBarItemTagPrefix + definition.Id;
            item.ToolTipText = "海螺工具箱 · " + definition.Text;
            // The handler captures definition. Whether the shortcut may run while dormant is asked
            // at click time, not when the item is created.
            item.Click += delegate
            {
                InvokeDirectToolAction(
                    definition.OpenAction,
                    SaPluginActivationController.IsShortcutAllowedWhileDormant(definition.Id));
            };
            return item;
        }

        private void ApplyTopBarSelection(HashSet<string> selected)
        {
            try
            {
                var items = MissionPlanner.MainV2.instance?.MainMenu?.Items;
                if (items == null)
                    return;

                // Selected tools are created if missing and placed after the existing managed
                // items, so they stay grouped. Unselected tools are not removed; their configured
                // visibility is set to false.
                foreach (var definition in TopBarToolDefinitions)
                {
                    bool shouldShow = selected != null && selected.Contains(definition.Id);
                    var existing = FindTopBarToolItem(definition);
                    if (shouldShow)
                    {
                        if (existing == null)
                        {
                            existing = CreateManagedTopBarItem(definition);
                            int insertIndex = GetManagedInsertIndex(items);
                            // The bounds check guards Insert; GetManagedInsertIndex already limits
                            // the index to 0..Count, so Add is a fallback only.
                            if (insertIndex >= 0 && insertIndex <= items.Count)
                                items.Insert(insertIndex, existing);
                            else
                                items.Add(existing);
                        }

                        try
                        {
                            NormalizeManagedTopBarItem(existing, definition);
                            SaPluginActivationController.ApplyConfiguredTopBarVisibility(existing, definition.Id, true);
                        }
                        catch
                        {
                        }
                    }
                    else if (existing != null)
                    {
                        try { SaPluginActivationController.ApplyConfiguredTopBarVisibility(existing, definition.Id, false); }
                        catch { }
                    }
                }
            }
            catch
            {
            }

            // The set passed on is read back from the menu after the changes, not taken from
            // selected, so a tool that was not created or is configured hidden is left out. Both
            // calls run even if the loop above failed.
            try { SaPluginActivationController.SetAlwaysOnTopBarCommands(GetCurrentVisibleTopBarSelection()); } catch { }
            SaPluginActivationController.RefreshVisibility();
        }
    }
}
