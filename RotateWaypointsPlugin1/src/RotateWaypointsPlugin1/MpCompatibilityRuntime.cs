/*
 * Works out, on first use, whether the running Mission Planner host can be used for mission
 * editing, and keeps the answer in static state. Initialization finds the host's executable and
 * reads its version, and it hooks assembly resolution to the running folder. It then either
 * accepts version 1.3.77 directly or checks the selection saved by MpHostSelectionStore against
 * the running folder and version. As a last step it probes the mission table's columns. Callers
 * read Family or IsConfigured, or call EnsureConfigured, which can prompt the user and start the
 * external selector. GetFlightPlanner and GetMainV2 hand out the host windows and re-read them
 * once the cached ones are disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.GCSViews;

namespace RotateWaypointsPlugin1
{
    internal static class MpCompatibilityRuntime
    {
        /// <summary>
        /// Only Initialize takes this lock; the other members read and write the static fields
        /// without it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Set at the start of Initialize, before any work, so it stays true even when that work
        /// throws and initialization is not retried.
        /// </summary>
        private static bool _initialized;
        private static string _runningDirectory = string.Empty;
        private static string _runningVersion = string.Empty;
        /// <summary>
        /// Stays Unsupported until the baseline check, the certified-version check or the column
        /// probe accepts the host.
        /// </summary>
        private static MpApiFamily _family = MpApiFamily.Unsupported;
        private static bool _configured;
        private static string _message = string.Empty;
        /// <summary>
        /// Cached host windows; CacheLiveHandles replaces them from the host's static instances.
        /// </summary>
        private static FlightPlanner _flightPlanner;
        private static MainV2 _mainV2;
        /// <summary>
        /// Time of the last selection check that ran; MinValue lets the first unforced check
        /// through.
        /// </summary>
        private static DateTime _lastConfigCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Keeps the resolve handler from being subscribed twice; it is reset to false if
        /// subscribing threw.
        /// </summary>
        private static bool _assemblyResolverInstalled;

        internal static string RunningVersion
        {
            get { EnsureInitialized(); return _runningVersion; }
        }

        internal static string RunningDirectory
        {
            get { EnsureInitialized(); return _runningDirectory; }
        }

        internal static MpApiFamily Family
        {
            get { EnsureInitialized(); return _family; }
        }

        internal static bool IsConfigured
        {
            // Reading this may re-run the selection check, at most once every two seconds. A
            // selection saved by the selector while the host is running is therefore noticed
            // without a restart.
            get { EnsureInitialized(); RefreshSelectionIfNeeded(false); return _configured; }
        }

        internal static string LastMessage
        {
            get { EnsureInitialized(); return _message; }
        }

        internal static bool IsModernMissionPlanner
        {
            // Both the certified 1.3.83 family and the column-compatible family count as modern.
            get { EnsureInitialized(); return _family == MpApiFamily.Modern1383 || _family == MpApiFamily.ModernCompatible; }
        }

        internal static void Initialize()
        {
            lock (Sync)
            {
                if (_initialized)
                    return;
                // Marked before the work, so a nested call on the same thread, which the reentrant
                // lock would admit, returns at once instead of repeating it.
                _initialized = true;
                // Installed before the host types are examined, so that assemblies requested
                // afterwards can be found in the running folder.
                InstallAssemblyResolver();

                try
                {
                    // The executable path comes from the assembly that defines MainV2. If Location
                    // throws or is empty, MissionPlanner.exe in the application base directory is
                    // assumed.
                    Assembly asm = typeof(MainV2).Assembly;
                    string exePath = string.Empty;
                    try { exePath = asm.Location; } catch { }
                    if (string.IsNullOrWhiteSpace(exePath))
                        exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MissionPlanner.exe");

                    _runningDirectory = Path.GetDirectoryName(Path.GetFullPath(exePath)) ?? AppDomain.CurrentDomain.BaseDirectory;
                    // Version resources are tried first; the assembly version is only a fallback
                    // when they yield nothing.
                    _runningVersion = MpHostSelectionStore.DetectVersion(exePath);
                    if (string.IsNullOrWhiteSpace(_runningVersion))
                    {
                        try
                        {
                            AssemblyName an = asm.GetName();
                            if (an != null && an.Version != null)
                                _runningVersion = an.Version.ToString();
                        }
                        catch { }
                    }

                    // At 1.3.77 no saved selection is needed. Any other version goes through the
                    // forced selection check.
                    if (MpHostSelectionStore.IsBaselineVersion(_runningVersion))
                    {
                        _family = MpApiFamily.Baseline1377;
                        _configured = true;
                        _message = "Mission Planner 1.3.77 基准模式：无需额外设置。";
                    }
                    else
                    {
                        RefreshSelectionIfNeeded(true);
                    }

                    // Captured after the family decision; a failure here still lands in the catch
                    // below and marks the host Unsupported.
                    CacheLiveHandles();
                }
                catch (Exception ex)
                {
                    _family = MpApiFamily.Unsupported;
                    _configured = false;
                    _message = "Mission Planner 兼容层初始化失败：" + ex.Message;
                }
            }
        }

        internal static void EnsureInitialized()
        {
            if (!_initialized)
                Initialize();
        }

        internal static FlightPlanner GetFlightPlanner()
        {
            EnsureInitialized();
            // The cached window is reused while it is alive. Otherwise the static instances are
            // read again, and the result can still be null.
            FlightPlanner fp = _flightPlanner;
            if (fp != null && !fp.IsDisposed)
                return fp;
            CacheLiveHandles();
            return _flightPlanner;
        }

        internal static MainV2 GetMainV2()
        {
            EnsureInitialized();
            MainV2 main = _mainV2;
            if (main != null && !main.IsDisposed)
                return main;
            CacheLiveHandles();
            return _mainV2;
        }

        internal static bool EnsureConfigured(IWin32Window owner)
        {
            EnsureInitialized();
            // Forced, so the two-second throttle never hides a selection saved moments ago.
            RefreshSelectionIfNeeded(true);
            if (_configured)
                return true;

            // The stored message from the last failed check is preferred, because it says why, for
            // example a folder mismatch; a generic text is used only when there is none.
            string text = string.IsNullOrWhiteSpace(_message) ? "当前 Mission Planner 不是默认 1.3.77，需要先完成一次版本设置。" : _message;
            DialogResult r;
            try
            {
                r = MessageBox.Show(owner,
                    text + "\r\n\r\n点击“是”打开版本指定器。设置完成后无需重新安装插件。",
                    "需要设置 Mission Planner 版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            }
            catch
            {
                // If the dialog cannot be shown, this counts as a No, so the selector is not
                // started.
                r = DialogResult.No;
            }
            if (r == DialogResult.Yes)
                TryLaunchSelector();
            // Returns false even after the selector has been started. The caller must try again
            // once the user has saved a selection.
            return false;
        }

        internal static bool TryLaunchSelector()
        {
            EnsureInitialized();
            try
            {
                string dir = string.Empty;
                // The selector is looked for next to this plugin's assembly, and in a plugins
                // folder under the host directory when the location is unknown.
                try { dir = Path.GetDirectoryName(typeof(MpCompatibilityRuntime).Assembly.Location); }
                catch { }
                if (string.IsNullOrWhiteSpace(dir))
                    dir = Path.Combine(_runningDirectory, "plugins");

                string selector = Path.Combine(dir, MpHostSelectionStore.SelectorExeName);
                if (!File.Exists(selector))
                {
                    _message = "没有找到版本指定器：" + selector + "。请重新运行插件安装器。";
                    return false;
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = selector;
                // Quotes are removed from the directory so it cannot end the quoted argument
                // early.
                psi.Arguments = "--suggest \"" + (_runningDirectory ?? string.Empty).Replace("\"", "") + "\"";
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = true;
                // Not waited on; the new selection is picked up by a later check through TryLoad.
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                _message = "打开版本指定器失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Does not initialize by itself. Called before Initialize, it would compare the selection
        /// against an empty running version and folder.
        /// </summary>
        internal static void RefreshSelectionIfNeeded(bool force)
        {
            // The baseline case is decided before the throttle and needs no stored file.
            if (MpHostSelectionStore.IsBaselineVersion(_runningVersion))
            {
                _family = MpApiFamily.Baseline1377;
                _configured = true;
                _message = "Mission Planner 1.3.77 基准模式：无需额外设置。";
                return;
            }

            DateTime now = DateTime.UtcNow;
            // Unforced calls are throttled. A check at t=0 s followed by one at t=1.5 s leaves the
            // second with the cached result, while one at t=2.5 s runs again.
            if (!force && (now - _lastConfigCheckUtc).TotalSeconds < 2)
                return;
            _lastConfigCheckUtc = now;

            MpHostSelection selection;
            string reason;
            // A missing or unreadable settings file is treated as not configured; its specific
            // reason is not surfaced.
            if (!MpHostSelectionStore.TryLoad(out selection, out reason) || selection == null)
            {
                _configured = false;
                _family = MpApiFamily.Unsupported;
                _message = "检测到 Mission Planner " + SafeVersion(_runningVersion) + "。它不是默认 1.3.77，请先用版本指定器选择当前 Mission Planner 文件夹。";
                return;
            }

            // The selection is bound to one install folder, so a saved choice for another copy of
            // the host is rejected.
            if (!MpHostSelectionStore.SameDirectory(selection.MissionPlannerDirectory, _runningDirectory))
            {
                _configured = false;
                _family = MpApiFamily.Unsupported;
                _message = "版本指定器保存的是另一个 Mission Planner 文件夹。\r\n当前运行：" + _runningDirectory +
                           "\r\n已设置：" + selection.MissionPlannerDirectory;
                return;
            }

            // A stored version that is empty or "未知" is not compared; only a known version
            // differing from the running one forces reconfirmation.
            string configuredVersion = MpHostSelectionStore.NormalizeVersion(selection.MissionPlannerVersion);
            if (!string.IsNullOrWhiteSpace(configuredVersion) && configuredVersion != "未知" &&
                !MpHostSelectionStore.VersionEquals(configuredVersion, _runningVersion))
            {
                _configured = false;
                _family = MpApiFamily.Unsupported;
                _message = "Mission Planner 已更新，版本设置需要重新确认。\r\n当前：" + SafeVersion(_runningVersion) +
                           "\r\n已设置：" + configuredVersion;
                return;
            }

            // An exact 1.3.83 match is accepted without probing the columns.
            if (MpHostSelectionStore.IsCurrentCertifiedVersion(_runningVersion))
            {
                _family = MpApiFamily.Modern1383;
                _configured = true;
                _message = "Mission Planner 1.3.83 已匹配当前认证兼容层。";
                return;
            }

            string contractReason;
            // Other versions are accepted when the mission table still has the expected columns.
            if (HasModernContract(out contractReason))
            {
                _family = MpApiFamily.ModernCompatible;
                _configured = true;
                _message = "当前 Mission Planner 不是已认证版本，但关键接口与 1.3.83 兼容，已进入兼容模式。";
                return;
            }

            _family = MpApiFamily.Unsupported;
            _configured = false;
            _message = "当前 Mission Planner 的关键接口与 1.3.83 不一致：" + contractReason +
                       "。为避免写错任务，插件已停止进入任务修改功能。";
        }

        private static bool HasModernContract(out string reason)
        {
            reason = null;
            try
            {
                // With no planner window yet there is nothing to probe, and the host is treated as
                // compatible.
                FlightPlanner fp = FlightPlanner.instance;
                if (fp == null)
                    return true;
                if (fp.Commands == null)
                {
                    reason = "FlightPlanner.Commands 不可用";
                    return false;
                }
                // All nine columns the plugin reads and writes must be found by name; a single
                // missing one rejects the host.
                if (fp.Commands.Columns["Command"] == null || fp.Commands.Columns["Param1"] == null ||
                    fp.Commands.Columns["Param2"] == null || fp.Commands.Columns["Param3"] == null ||
                    fp.Commands.Columns["Param4"] == null || fp.Commands.Columns["Lat"] == null ||
                    fp.Commands.Columns["Lon"] == null || fp.Commands.Columns["Alt"] == null ||
                    fp.Commands.Columns["Frame"] == null)
                {
                    reason = "Commands 任务表结构发生变化";
                    return false;
                }
                return true;
            }
            catch (MissingMethodException mme)
            {
                reason = mme.Message;
                return false;
            }
            catch (MissingFieldException mfe)
            {
                reason = mfe.Message;
                return false;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        private static void CacheLiveHandles()
        {
            // Each lookup is guarded on its own, so a failure reading one instance still lets the
            // other be cached.
            try { _mainV2 = MainV2.instance; } catch { _mainV2 = null; }
            try { _flightPlanner = FlightPlanner.instance; } catch { _flightPlanner = null; }
        }

        private static void InstallAssemblyResolver()
        {
            if (_assemblyResolverInstalled)
                return;
            _assemblyResolverInstalled = true;
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolveFromCurrentMissionPlanner;
            }
            catch
            {
                _assemblyResolverInstalled = false;
            }
        }

        private static Assembly ResolveFromCurrentMissionPlanner(object sender, ResolveEventArgs args)
        {
            try
            {
                // Matching is by simple name only, so an already loaded assembly of the same name
                // is returned whatever version was requested.
                AssemblyName requested = new AssemblyName(args.Name);
                string name = requested.Name ?? string.Empty;
                if (name.Length == 0)
                    return null;

                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        AssemblyName an = asm.GetName();
                        if (an != null && string.Equals(an.Name, name, StringComparison.OrdinalIgnoreCase))
                            return asm;
                    }
                    catch { }
                }

                // The resolver can run before Initialize has set the running folder; the folder of
                // the assembly holding MainV2 is then used.
                string dir = _runningDirectory;
                if (string.IsNullOrWhiteSpace(dir))
                {
                    try { dir = Path.GetDirectoryName(typeof(MainV2).Assembly.Location); }
                    catch { }
                }

                if (string.IsNullOrWhiteSpace(dir))
                    return null;

                // The .dll is tried before the .exe. A file is loaded only if its own assembly
                // name matches the request.
                foreach (string path in new[] { Path.Combine(dir, name + ".dll"), Path.Combine(dir, name + ".exe") })
                {
                    if (!File.Exists(path))
                        continue;
                    AssemblyName candidate;
                    try { candidate = AssemblyName.GetAssemblyName(path); }
                    catch { continue; }
                    if (candidate != null && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                        return Assembly.LoadFrom(path);
                }
            }
            catch { }
            // Returning null leaves the request unresolved and the runtime's normal failure
            // stands.
            return null;
        }

        private static string SafeVersion(string value)
        {
            // Substitutes a placeholder for an empty version so the user messages never show a
            // blank.
            return string.IsNullOrWhiteSpace(value) ? "未知版本" : value;
        }
    }
}
