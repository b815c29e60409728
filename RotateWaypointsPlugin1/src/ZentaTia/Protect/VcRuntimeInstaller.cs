/*
 * Checks whether the VC++ 2015–2022 runtime that this process needs is usable and, if not, runs
 * the bundled redistributable with elevation. EnsureVcRuntimeReady decides which architectures are
 * required and tests each with IsVc14RuntimeUsable, which combines registry entries, DLLs in the
 * system folders and a LoadLibrary probe when the architecture matches the process. It then
 * installs what is missing, either silently or after a confirmation dialog, and probes again.
 * TryInstall finds the package through GetRedistExePath and, if the package is absent, tells the
 * user where to copy it. PromptInstallDeferred runs the same check on a delayed background STA
 * thread. MemGeom.MemoryManager is called on every exit of EnsureVcRuntimeReady, TryInstall and
 * the deferred thread, and any exception from that call is ignored.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZentaTia.Protect
{
    /// <summary>
    /// 负责在程序初始化前检测并安装 VC++ 2015-2022 x86/x64 运行库。
    /// </summary>
    public static class VcRuntimeInstaller
    {
        // ---- Native: LoadLibrary probe（仅当前进程位宽有效）----
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        // ---- Native：拿到真实的 System/Windows 目录（支持 x86 进程）----
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetSystemDirectory(StringBuilder lpBuffer, uint uSize);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetWindowsDirectory(StringBuilder lpBuffer, uint uSize);

        /// <summary>
        /// The buffer holds 260 characters. GetSystemDirectory returns 0 on failure, and the .NET
        /// System special folder is used in that case.
        /// </summary>
        private static string GetSystemDir()
        {
            var sb = new StringBuilder(260);
            var len = GetSystemDirectory(sb, (uint)sb.Capacity);
            // WOW64 下返回“真实 System32”；x86 OS 返回 System32
            return len > 0 ? sb.ToString() : Environment.GetFolderPath(Environment.SpecialFolder.System);
        }

        /// <summary>
        /// Same pattern as GetSystemDir: a 0 return falls back to the .NET Windows special folder.
        /// </summary>
        private static string GetWindowsDir()
        {
            var sb = new StringBuilder(260);
            var len = GetWindowsDirectory(sb, (uint)sb.Capacity);
            return len > 0 ? sb.ToString() : Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        }

        /// <summary>
        /// 保证至少安装了【当前进程位宽】对应的 VC++ 2015–2022 运行库。
        /// 在 x64 系统上：
        ///   - 默认只要求“当前进程位宽”存在（32/64 按当前进程决定）；
        ///   - 如果 forceInstallBoth = true，则无论当前进程是 x86/x64，均强制安装 x86 + x64。
        /// </summary>
        /// <param name="showPrompt">是否提示用户确认安装 </param>
        /// <param name="owner">父窗口，可为 null</param>
        /// <param name="forceInstallBoth">是否强制同时安装 x86 + x64（仅 x64 系统生效）</param>
        public static bool EnsureVcRuntimeReady(bool showPrompt = true, IWin32Window owner = null, bool forceInstallBoth = false)
        {
            // 强制开关（优先级：参数 > 环境变量 SA_VC_FORCE_BOTH=1）
            bool osIs64 = Environment.Is64BitOperatingSystem;
            bool procIs64 = Environment.Is64BitProcess;

            // A true argument is never overridden. Only when it is false can SA_VC_FORCE_BOTH
            // switch it on, with "1" or "true" in any case; values such as "yes" leave it off.
            if (!forceInstallBoth)
            {
                var force = Environment.GetEnvironmentVariable("SA_VC_FORCE_BOTH");
                if (!string.IsNullOrEmpty(force) && (force == "1" || force.Equals("true", StringComparison.OrdinalIgnoreCase)))
                    forceInstallBoth = true;
            }

            // 需要安装的位宽集合
            bool needX86 = !procIs64;   // x86 进程必须最终存在 x86 运行库
            bool needX64 = procIs64;    // x64 进程必须最终存在 x64 运行库

            // x64 OS + forceInstallBoth 时，强制双装
            if (forceInstallBoth && osIs64)
            {
                // Forcing both only takes effect on a 64-bit OS. On a 32-bit OS the flag is
                // ignored and only the process's own architecture is required.
                needX86 = true;
                needX64 = true;
            }

            // 检查当前需要安装的位宽是否已就绪
            string x86Ver = null, x64Ver = null;
            // An architecture that is not needed counts as present without any check, and its
            // version stays null. Example: an x64 process without forcing has needX86=false and
            // haveX86=true, so only the x64 check runs.
            bool haveX86 = !needX86 || IsVc14RuntimeUsable(true, out x86Ver);
            bool haveX64 = !needX64 || IsVc14RuntimeUsable(false, out x64Ver);
            if (haveX86 && haveX64)
            {
                try { MemGeom.MemoryManager.Instance.TryCollectIncremental(12, 6); } catch { }
                return true;
            }
            // 静默模式：无弹窗，直接执行 passive 安装（不询问）
            if (!showPrompt)
            {
                // Silent path: each missing architecture is installed and then probed again.
                // Because the results are combined with &=, one failure makes the result false,
                // while the later steps still run.
                var ok = true;
                if (!haveX86 && needX86) ok &= TryInstall(isX86: true, passive: true);
                if (!haveX64 && needX64) ok &= TryInstall(isX86: false, passive: true);

                // 再跑一次探针确认
                if (!haveX86 && needX86) ok &= IsVc14RuntimeUsable(true, out _);
                // The re-check uses IsVc14RuntimeUsable, so an installer that reported success
                // still fails here unless the load probe, or registry plus files, confirm the
                // runtime.
                if (!haveX64 && needX64) ok &= IsVc14RuntimeUsable(false, out _);
                try { MemGeom.MemoryManager.Instance.TryCollectIncremental(12, 6); } catch { }
                return ok;
            }

            // 交互式：弹窗提示并列出将要安装的集合
            var msg = BuildPromptMessage(
                willInstallX86: (needX86 && !haveX86),
                x86Ver: x86Ver,
                willInstallX64: (needX64 && !haveX64),
                x64Ver: x64Ver,
                os64: osIs64,
                proc64: procIs64);

            // Only OK continues. Cancel or closing the dialog returns false without installing
            // anything.
            var ans = MessageBox.Show(owner, msg, "缺少 Microsoft Visual C++ 运行库",
                                      MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

            if (ans != DialogResult.OK) { try { MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4); } catch { } return false; }

            // Even after the interactive prompt, installs run with passive=true, so the installer
            // asks nothing more.
            var success = true;
            
            // 安装 x86 (如果需要且未就绪)
            if (!haveX86 && needX86) success &= TryInstall(isX86: true, passive: true);
            
            // 安装 x64 (如果需要且未就绪)
            if (!haveX64 && needX64) success &= TryInstall(isX86: false, passive: true);

            // 再跑一次探针确认
            if (!haveX86 && needX86) success &= IsVc14RuntimeUsable(true, out _);
            if (!haveX64 && needX64) success &= IsVc14RuntimeUsable(false, out _);

            // The error dialog is shown only once, even when both architectures failed.
            if (!success)
                MessageBox.Show(owner, "VC++ 运行库安装未完全成功，请重试或以管理员身份运行后再试。", "安装可能失败",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            try { MemGeom.MemoryManager.Instance.TryCollectIncremental(12, 6); } catch { }
            return success;
        }

        /// <summary>
        /// The registry and file checks always run, but the LoadLibrary probe runs only when the
        /// requested architecture matches the process's own bitness. A passing probe is enough by
        /// itself; otherwise both a registry hit and the core DLLs are needed. Example: an x64
        /// process checking x86 leaves probe false and relies on reg &amp;&amp; files. The version
        /// always comes from the registry lookup.
        /// </summary>
        private static bool IsVc14RuntimeUsable(bool isX86, out string version)
        {
            bool reg = IsVc14RuntimeInstalled(isX86, out version);
            bool files = AreVc14FilesPresent(isX86);
            bool probe = false;
            if ((isX86 && !Environment.Is64BitProcess) || (!isX86 && Environment.Is64BitProcess))
                probe = TryProbeLoadVc14ForCurrentProcess();
            return probe || (reg && files);
        }

        /// <summary>
        /// 读取 VC14 x86/x64 运行库的 Installed/Version（按需位宽）。
        /// </summary>
        public static bool IsVc14RuntimeInstalled(bool isX86, out string version)
        {
            version = null;

            // 官方位置 1：Visual Studio 时代（HKLM\SOFTWARE\...）
            var vsKey = isX86
                ? @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"
                : @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";

            // 官方位置 2：2017+ 服务堆栈（HKLM\SOFTWARE\Microsoft\DevDiv\VC\Servicing\14.0\RuntimeMinimum）
            var svcKey = @"SOFTWARE\Microsoft\DevDiv\VC\Servicing\14.0\RuntimeMinimum";
            // The servicing key is shared by both architectures, so the value name is what selects
            // between them.
            var svcValueName = isX86 ? "VersionX86" : "VersionX64";

            // Any registry exception ends the whole search and returns false, even if a later
            // location might have matched.
            try
            {
                bool isOS64 = Environment.Is64BitOperatingSystem;

                // 1) VS 时代 - 明确从“与来宾位宽匹配的视图”读
                using (var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                          isX86 ? Microsoft.Win32.RegistryView.Registry32 : Microsoft.Win32.RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(vsKey))
                {
                    // OpenSubKey returns null for a missing key, and IsInstalledFlagTrue treats
                    // null as not installed.
                    if (IsInstalledFlagTrue(k, out var v)) { version = v; return true; }
                }
                // 2) VS 时代 - 按操作系统位宽对应的 Registry View 再读一次
                using (var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                          isOS64 ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32))
                using (var k = baseKey.OpenSubKey(vsKey))
                {
                    if (IsInstalledFlagTrue(k, out var v)) { version = v; return true; }
                }

                // 3) VS 时代 - 显式 WOW6432Node（仅 x64 OS 有意义；x86 OS 根本没有 WOW6432Node）
                if (isOS64)
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var k = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\" + vsKey))
                    {
                        if (IsInstalledFlagTrue(k, out var v)) { version = v; return true; }
                    }
                }

                // 4) 服务堆栈兜底（64 位视图里的 64 位注册表）
                using (var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(svcKey))
                {
                    // The servicing fallback needs only a non-empty version string; no Installed
                    // flag is read here.
                    if (ReadFallbackVer(k, svcValueName, out var v)) { version = v; return true; }
                }

                // 5) 服务堆栈兜底（32 位视图里的 32 位注册表）
                using (var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (var k = baseKey.OpenSubKey(svcKey))
                {
                    if (ReadFallbackVer(k, svcValueName, out var v)) { version = v; return true; }
                }
            }
            catch (Exception) { /* 静默 */ }

            return false;
        }


        /// <summary>
        /// Installed may be a DWORD (a boxed int) or a string. A string that does not parse leaves
        /// installed at 0, so only the value 1 counts. Version can be null even when Installed is
        /// 1.
        /// </summary>
        private static bool IsInstalledFlagTrue(RegistryKey k, out string version)
        {
            version = null;
            try
            {
                if (k == null) return false;

                var installedRaw = k.GetValue("Installed");
                if (installedRaw == null) return false;

                int installed;
                if (installedRaw is int) installed = (int)installedRaw;
                else int.TryParse(installedRaw.ToString(), out installed);

                if (installed == 1)
                {
                    version = SafeToString(k.GetValue("Version"));
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns true only for a non-empty value. The value is converted through SafeToString, so
        /// a numeric value also counts.
        /// </summary>
        private static bool ReadFallbackVer(RegistryKey k, string valueName, out string ver)
        {
            ver = null;
            try
            {
                if (k == null) return false;
                var v = SafeToString(k.GetValue(valueName));
                if (!string.IsNullOrEmpty(v)) { ver = v; return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 磁盘探针：检查依赖 DLL（真实 System/SysWOW64 目录）
        /// </summary>
        private static bool AreVc14FilesPresent(bool isX86)
        {
            try
            {
                var root = GetWindowsDir();               // C:\Windows
                var sysDir = GetSystemDir();              // x86 上为 C:\Windows\System32；x64 上为 System32
                // SysWOW64 is built from the Windows directory and is used only when x86 files are
                // checked on a 64-bit OS.
                var sysWow = Path.Combine(root, "SysWOW64"); // x64 上的真 32 位目录

                // 注意：vcruntime140_1 仅适用于 x64 的现代 VC++ 打包，这里按存在性软判断并不强制
                var names = new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" };
                string[] paths;

                // Example: x86 on a 64-bit OS checks <Windows>\SysWOW64\vcruntime140.dll and
                // msvcp140.dll; x64 checks the same names in the system directory.
                if (isX86)
                {
                    // 需要 x86 运行库：
                    // - OS=x64 → 文件在 SysWOW64
                    // - OS=x86 → 文件就在 System32
                    paths = Environment.Is64BitOperatingSystem
                        ? names.Select(n => Path.Combine(sysWow, n)).ToArray()
                        : names.Select(n => Path.Combine(sysDir, n)).ToArray();
                }
                else
                {
                    // 需要 x64 运行库 → 文件在 System32
                    paths = names.Select(n => Path.Combine(sysDir, n)).ToArray();
                }

                // First cannot throw here because both names are always in the list.
                bool hasCore = File.Exists(paths.First(p => p.EndsWith("vcruntime140.dll", StringComparison.OrdinalIgnoreCase)));
                bool hasCpp = File.Exists(paths.First(p => p.EndsWith("msvcp140.dll", StringComparison.OrdinalIgnoreCase)));
                // vcruntime140_1 仅在某些 x64 套件中单独提供，这里不强制
                return hasCore && hasCpp;
            }
            catch { return false; }
        }

        /// <summary>
        /// 当前进程探针：用 LoadLibrary 试 vcruntime140 + msvcp140（vcruntime140_1 可选）
        /// </summary>
        private static bool TryProbeLoadVc14ForCurrentProcess()
        {
            // Only the file name is passed, so LoadLibrary uses the process's normal DLL search
            // order. A copy next to the application also passes, not only the system copy.
            IntPtr h1 = IntPtr.Zero, h2 = IntPtr.Zero, h3 = IntPtr.Zero;
            try
            {
                h1 = LoadLibrary("vcruntime140.dll");
                if (h1 == IntPtr.Zero) return false;

                // vcruntime140_1 对 64 位很关键，但 32 位可能不存在，这里仅尝试读取
                h2 = LoadLibrary("vcruntime140_1.dll"); // 若 IntPtr.Zero 也不强制失败

                h3 = LoadLibrary("msvcp140.dll");
                if (h3 == IntPtr.Zero) return false;

                return true;
            }
            catch { return false; }
            finally
            {
                // Each handle that was obtained is released in finally, including on the early
                // false returns.
                try { if (h1 != IntPtr.Zero) FreeLibrary(h1); } catch { }
                try { if (h2 != IntPtr.Zero) FreeLibrary(h2); } catch { }
                try { if (h3 != IntPtr.Zero) FreeLibrary(h3); } catch { }
            }
        }

        /// <summary>
        /// 安装（会弹 UAC）。
        /// passive=true 走静默安装 /install /passive /norestart；否则常规。
        /// 安装后再用 IsVc14RuntimeInstalled 复检。
        /// </summary>
        public static bool TryInstall(bool isX86, bool passive = true)
        {
            try
            {
                // If no package file exists, a message names the expected path and false is
                // returned without starting anything.
                var exe = GetRedistExePath(isX86);

                if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                {
                    try
                    {
                        // needPath is built from BaseDirectory alone, so the message always names
                        // the <App>\redist\vc location, whichever candidate GetRedistExePath
                        // tried.
                        var baseDir = AppDomain.CurrentDomain.BaseDirectory?.TrimEnd('\\', '/');
                        var needPath = isX86
                            ? baseDir + @"\redist\vc\vc_redist.x86.exe"
                            : baseDir + @"\redist\vc\vc_redist.x64.exe";

                        MessageBox.Show(
                            "未找到 Microsoft Visual C++ 运行库安装包。\r\n\r\n" +
                            "请将安装包中的 “redist\\vc” 文件夹整体复制到程序目录下，\r\n" +
                            "确保路径存在：\r\n" + "  • " + needPath + "\r\n\r\n" +
                            "然后重新运行本程序即可自动安装依赖。",
                            "缺少 VC++ 安装包",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    catch { }
                    try { MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4); } catch { }
                    return false;
                }


                // Without passive the installer shows its normal interactive UI; both forms
                // suppress an automatic restart.
                var args = passive ? "/install /passive /norestart" : "/install /norestart";

                // UseShellExecute with the runas verb asks for elevation through UAC. The working
                // directory is the installer's own folder.
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = "runas",                // 管理员权限
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? AppDomain.CurrentDomain.BaseDirectory
                };

                using (var proc = Process.Start(psi))
                {
                    if (proc == null) { try { MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4); } catch { } return false; }
                    // WaitForExit has no timeout, so the calling thread blocks until the installer
                    // closes.
                    proc.WaitForExit();
                    int code = proc.ExitCode;

                    // 0=成功；1638=已安装；3010=成功需要重启
                    // 这里即使返回非 0，我们也用注册表再核实一次
                    bool ok = IsVc14RuntimeInstalled(isX86, out _) || code == 0 || code == 1638 || code == 3010;
                    try { MemGeom.MemoryManager.Instance.TryCollectIncremental(12, 6); } catch { }
                    return ok;
                }
            }
            catch (Win32Exception)
            {
                // 用户点了 UAC 的“否”
                try { MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4); } catch { }
                return false;
            }
            catch (Exception)
            {
                try { MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Builds the confirmation text: OS and process bitness, one status line per architecture,
        /// and the installer paths that will run.
        /// </summary>
        private static string BuildPromptMessage(bool willInstallX86, string x86Ver, bool willInstallX64, string x64Ver, bool os64, bool proc64)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory?.TrimEnd('\\', '/');
            // GetRedistExePath returns null only when it throws, so this fallback path is used
            // only in that case.
            var x86 = GetRedistExePath(true) ?? root + @"\redist\vc\vc_redist.x86.exe";
            var x64 = GetRedistExePath(false) ?? root + @"\redist\vc\vc_redist.x64.exe";

            var sysInfo = $"操作系统：{(os64 ? "x64" : "x86")}，当前进程：{(proc64 ? "x64" : "x86")}";
            var lineX86 = isX(willInstall: willInstallX86, installed: x86Ver, bit: "x86");
            var lineX64 = isX(willInstall: willInstallX64, installed: x64Ver, bit: "x64");

            var planLines = "安装计划：\r\n";
            if (willInstallX86) planLines += " - " + x86 + "\r\n";
            if (willInstallX64) planLines += " - " + x64 + "\r\n";
            // This line is unreachable from EnsureVcRuntimeReady, because the dialog only appears
            // when something is missing.
            if (!willInstallX86 && !willInstallX64) planLines += " - 无（已满足依赖）\r\n";

            return
                "检测到系统缺少 Microsoft Visual C++ 运行库（2015–2022）。\r\n\r\n" +
                sysInfo + "\r\n" +
                lineX86 + "\r\n" +
                lineX64 + "\r\n\r\n" +
                planLines + "\r\n" +
                "确定现在安装所需组件吗？";
        }

        /// <summary>
        /// For an architecture that will not be installed, the line shows the version read from the
        /// registry, or "-" when none was read, which includes architectures that were never
        /// checked.
        /// </summary>
        private static string isX(bool willInstall, string installed, string bit)
        {
            return willInstall
              ? $"{bit} 运行库：未安装（将安装）"
              : $"{bit} 运行库：已安装 (v{installed ?? "-"})";
        }

        // 取某个位宽的再发行包路径：优先 exe 同级 redist\vc，再向上退一级，找不到再返回假定路径
        private static string GetRedistExePath(bool isX86)
        {
            try
            {
                // 优先使用 BaseDirectory；若为空再退回 SetupInformation.ApplicationBase
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // The SetupInformation fallback is used only when BaseDirectory is null or empty.
                if (string.IsNullOrEmpty(baseDir))
                    baseDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

                // 候选 1：<App>\redist\vc\vc_redist.*.exe
                var root1 = Path.Combine(baseDir, "redist", "vc", isX86 ? "vc_redist.x86.exe" : "vc_redist.x64.exe");
                if (File.Exists(root1)) return root1;

                // 候选 2：<App>\Redist\VC\vc_redist.*.exe（兼容大小写/大小目录组合）
                var root2 = Path.Combine(baseDir, "Redist", "VC", isX86 ? "vc_redist.x86.exe" : "vc_redist.x64.exe");
                if (File.Exists(root2)) return root2;

                // 候选 3：上一级目录下的 redist\vc\vc_redist.*.exe
                var up = Path.GetDirectoryName(baseDir.TrimEnd('\\', '/')) ?? baseDir;
                var root3 = Path.Combine(up, "redist", "vc", isX86 ? "vc_redist.x86.exe" : "vc_redist.x64.exe");
                if (File.Exists(root3)) return root3;

                // 都不存在时，返回一个“期望位置”的路径，由上层统一给出友好提示
                return root1;
            }
            catch { return null; }
        }

        /// <summary>
        /// Non-string registry values such as a DWORD go through Convert.ToString; any conversion
        /// error gives null.
        /// </summary>
        private static string SafeToString(object o)
        {
            try { return o == null ? null : (o as string ?? Convert.ToString(o)); }
            catch { return null; }
        }

        /// <summary>
        /// Reports whether the current Windows identity is in the built-in Administrators role; any
        /// failure reports false.
        /// </summary>
        public static bool IsProcessElevated()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                {
                    var p = new WindowsPrincipal(id);
                    return p.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Mission Planner 启动后后台触发 VC++ 检测与安装，不阻塞 UI 启动。
        /// 适用于多线程并行加载启动。
        /// </summary>
        public static void PromptInstallDeferred(IWin32Window owner = null, bool forceInstallBoth = false, int delayMs = 1200)
        {
            // The check runs on a new thread so the caller returns at once. As a background
            // thread, it does not keep the process alive if the application exits while it waits
            // or installs.
            var t = new System.Threading.Thread(() =>
            {
                try
                {
                    // The delay is skipped for zero or negative values.
                    if (delayMs > 0) { try { System.Threading.Thread.Sleep(delayMs); } catch { } }
                    EnsureVcRuntimeReady(showPrompt: true, owner: owner, forceInstallBoth: forceInstallBoth);
                }
                catch
                {
                    // swallow - deferred optional runtime check
                }
                finally
                {
                    try { MemGeom.MemoryManager.Instance.TryCollectIncremental(8, 4); } catch { }
                }
            })
            { IsBackground = true };
            // The apartment state is set before Start because it cannot be changed once the thread
            // runs, and the thread shows MessageBox dialogs.
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
        }

    }
}
