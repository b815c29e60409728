/*
 * Shared static state and private record types for a black-box event log. Lock objects sit beside
 * the dictionaries and lists they guard. ConditionalWeakTable maps attach per-control observer
 * state without keeping controls or grids alive. Two disposable scopes time code from construction
 * to disposal and report through Record. PerformanceProbeScope emits one event only when a
 * threshold is reached, and OperationScope brackets an operation with Begin and End events that
 * share a generated operationInstanceId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using MissionPlanner;
using MissionPlanner.ArduPilot;
using MissionPlanner.Utilities;
namespace RotateWaypointsPlugin1
{
    internal static partial class SaBinaryBlackBoxLog
    {
        /// <summary>
        /// Values rise with severity, from Trace at 0 to Fatal at 4, and the byte base keeps each
        /// level to a single byte.
        /// </summary>
        public enum Level : byte
        {
            Trace = 0,
            Info = 1,
            Warn = 2,
            Error = 3,
            Fatal = 4
        }

        /// <summary>
        /// Bit flags in the shape of the Windows minidump type, meant to be combined with bitwise
        /// OR. MiniDumpNormal is zero, so OR-ing it in adds nothing.
        /// </summary>
        [Flags]
        private enum MiniDumpType : uint
        {
            MiniDumpNormal = 0,
            MiniDumpWithHandleData = 0x00000004,
            MiniDumpWithUnloadedModules = 0x00000020,
            MiniDumpWithThreadInfo = 0x00001000
        }

        // 功能标识到功能域的映射，用于按功能域分类。
        private static readonly Dictionary<string, string> FeatureDomains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "RotateTool", "business" }, { "WaypointRotation", "business" }, { "WaypointShift", "business" }, { "WaypointShiftUndo", "business" },
            { "BoxWaypointSelection", "business" }, { "BoxWaypointShift", "business" }, { "BoxWaypointDelete", "business" },
            { "WaypointGenerate", "business" }, { "TakeoffLanding", "business" }, { "TakeoffLandingMode2", "business" }, { "TakeoffLanding93", "business" },
            { "Execution93", "business" }, { "RouteTemplate", "business" }, { "TakeoffLandingUndo", "business" }, { "UndoTimeline", "business" }, { "UndoRedo", "business" },
            { "HomeTool", "business" }, { "QuickHome", "business" }, { "MissionCommands", "business" }, { "LatLonConverter", "business" },
            { "CoordinateConversion", "business" }, { "Shortcut", "business" },
            { "Activation", "support" }, { "AgentPartner", "support" }, { "Announcement", "support" }, { "Auth", "support" },
            { "AuthState", "support" }, { "AuthLicense", "support" }, { "AuthDevice", "support" }, { "AuthOffline", "support" },
            { "AuthOfflineDiag", "support" }, { "AuthDirective", "support" }, { "AuthPasswordReset", "support" }, { "AuthLogin", "support" },
            { "AuthRegister", "support" }, { "AuthCache", "support" }, { "AuthHttp", "support" }, { "BindingClient", "support" },
            { "DeviceActivation", "support" }, { "DevicePurchase", "support" }, { "PluginOptions", "support" }, { "Plugin", "support" },
            { "UI", "observability" }, { "UIHealth", "observability" }, { "UICapture", "observability" }, { "Process", "observability" },
            { "BlackBoxRuntime", "observability" }, { "MissionObserve", "observability" }, { "MissionObserver", "observability" }, { "UserAction", "observability" }
        };

        // 输出中文功能名称，符号表固定保持英文标识。
        private static readonly string[] FeatureCatalog = new string[]
        {
            "RotateTool|旋转工具入口|business", "WaypointRotation|航点旋转|business", "WaypointShift|航点整体平移|business", "WaypointShiftUndo|航点平移撤回|business",
            "BoxWaypointSelection|框选航点选择|business", "BoxWaypointShift|框选航点平移|business", "BoxWaypointDelete|框选航点删除|business",
            "WaypointGenerate|航点生成|business", "TakeoffLanding|起飞/降落点生成|business", "TakeoffLandingMode2|起飞/降落航线模式二|business",
            "TakeoffLanding93|起飞/降落 9.3 计算|business", "Execution93|9.3 执行引擎|business", "RouteTemplate|航线模板|business", "TakeoffLandingUndo|起飞/降落撤回|business",
            "UndoTimeline|统一撤回/重做|business", "UndoRedo|撤回/重做按钮|business", "HomeTool|Home 点工具|business", "QuickHome|快速 Home 点|business",
            "MissionCommands|任务命令编辑|business", "LatLonConverter|经纬度转换|business", "CoordinateConversion|坐标转换引擎|business",
            "Shortcut|快捷键|business", "Activation|插件激活状态|support", "AgentPartner|代理合作|support", "Announcement|公告|support", "PluginOptions|插件设置|support",
            "DeviceActivation|当前设备激活|support", "DevicePurchase|设备授权购买|support", "Auth|授权总流程|support", "AuthState|登录状态|support",
            "AuthLicense|授权文件|support", "AuthDevice|设备授权|support", "AuthOffline|离线授权|support", "AuthOfflineDiag|离线授权诊断|support",
            "AuthDirective|授权指令|support", "AuthPasswordReset|密码重置|support", "AuthLogin|账号登录|support", "AuthRegister|账号注册|support",
            "AuthCache|授权缓存|support", "AuthHttp|授权网络请求|support", "BindingClient|设备绑定|support", "Plugin|插件生命周期|support",
            "UI|界面控件观测|observability", "UIHealth|界面健康诊断|observability", "UICapture|界面捕获诊断|observability", "Process|插件进程异常诊断|observability", "BlackBoxRuntime|黑匣子运行状态|observability",
            "MissionObserve|任务状态观测|observability", "MissionObserver|任务状态观测器|observability", "UserAction|用户操作观测|observability"
        };
        private static readonly object InitLock = new object();
        /// <summary>
        /// Any thread can enqueue pending records without taking a lock. Wake is an auto-reset
        /// event that starts unsignaled, and each Set releases at most one waiting thread before it
        /// resets.
        /// </summary>
        private static readonly ConcurrentQueue<PendingRecord> Queue = new ConcurrentQueue<PendingRecord>();
        private static readonly AutoResetEvent Wake = new AutoResetEvent(false);
        /// <summary>
        /// Observer actions queued here are paired with ObserverWake in the same auto-reset way as
        /// Queue and Wake.
        /// </summary>
        private static readonly ConcurrentQueue<Action> ObserverWorkQueue = new ConcurrentQueue<Action>();
        private static readonly AutoResetEvent ObserverWake = new AutoResetEvent(false);
        private static readonly object ObserverScheduleLock = new object();
        /// <summary>
        /// A plain List is not thread-safe, so every access to the scheduled observer work goes
        /// through ObserverScheduleLock.
        /// </summary>
        private static readonly List<ScheduledObserverWork> ScheduledObserverWorkQueue = new List<ScheduledObserverWork>();
        private static readonly ConcurrentQueue<Action> UiIdleWorkQueue = new ConcurrentQueue<Action>();
        /// <summary>
        /// Created once when the class is first initialized, so every record produced in this
        /// process run can carry the same session id.
        /// </summary>
        private static readonly Guid SessionId = Guid.NewGuid();
        private static readonly int ProcessId = SafeProcessId();
        /// <summary>
        /// The keys are held weakly, so an entry disappears once its control is collected. Wiring a
        /// control therefore never keeps a closed form alive. WireMarker serves as the shared
        /// placeholder value.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> WiredControls = new ConditionalWeakTable<Control, object>();
        private static readonly ConditionalWeakTable<ToolStripItem, object> WiredToolItems = new ConditionalWeakTable<ToolStripItem, object>();
        /// <summary>
        /// Keeps one TextInputObserverState per text box for as long as that text box lives.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBoxBase, TextInputObserverState> TextInputStates = new ConditionalWeakTable<TextBoxBase, TextInputObserverState>();
        private static readonly object ControlWireLock = new object();
        private static readonly object ToolItemWireLock = new object();
        private static readonly object WireMarker = new object();
        /// <summary>
        /// Grid state is keyed weakly by DataGridView. The registry holds WeakReference entries
        /// guarded by MissionGridRegistryLock, so enumerating known grids never roots them.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGridView, MissionGridObserverState> MissionGridStates = new ConditionalWeakTable<DataGridView, MissionGridObserverState>();
        private static readonly object MissionGridRegistryLock = new object();
        private static readonly List<WeakReference> MissionGridRegistry = new List<WeakReference>();
        private static readonly object OperationTraceLock = new object();
        /// <summary>
        /// Trace keys compare case-insensitively, so two ids that differ only in letter case
        /// resolve to the same active trace.
        /// </summary>
        private static readonly Dictionary<string, OperationTraceContext> ActiveOperationTraces = new Dictionary<string, OperationTraceContext>(StringComparer.OrdinalIgnoreCase);
        private static readonly object StackSampleLock = new object();
        /// <summary>
        /// Sample keys here compare ordinally, so case matters. The maintenance sample table
        /// compares them case-insensitively instead.
        /// </summary>
        private static readonly Dictionary<string, long> StackSampleUtcTicks = new Dictionary<string, long>(StringComparer.Ordinal);
        private static readonly object FirstChanceSampleLock = new object();
        private static readonly Dictionary<string, long> FirstChanceSampleUtcTicks = new Dictionary<string, long>(StringComparer.Ordinal);
        private static string _latestMissionTraceId = string.Empty;
        private static string _pluginName = "RotateWaypointsPlugin";
        private static string _pluginVersion = "";
        private static string _lastWriteError = string.Empty;
        private static readonly object IdentityLock = new object();
        /// <summary>
        /// The field is not readonly, so the whole dictionary reference can be replaced rather than
        /// edited in place. IdentityLock is the lock object paired with it.
        /// </summary>
        private static Dictionary<string, string> _identityCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object BootstrapStatusLock = new object();
        private static readonly object MaintenanceSampleLock = new object();
        private static readonly Dictionary<string, long> MaintenanceSampleUtcTicks = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static string _lastBootstrapStatus = string.Empty;

        /// <summary>
        /// Pairs an observer action with the timestamp at which it becomes due. Items live in
        /// ScheduledObserverWorkQueue under its lock.
        /// </summary>
        private sealed class ScheduledObserverWork
        {
            public long DueTimestamp;
            public Action Action;
        }

        /// <summary>
        /// Per-text-box observer state. Sync is a lock private to this instance, so observers of
        /// different text boxes do not contend with each other.
        /// </summary>
        private sealed class TextInputObserverState
        {
            public readonly object Sync = new object();
            public string LastText = string.Empty;
            public int ChangeVersion;
            // 最近一次真实编辑/删除按键的 UTC；用于区分真实撤回与 Enter/Tab 等非修改动作。
            public long LastEditingKeyUtcTicks;
        }

        /// <summary>
        /// Per-grid observer state. Grid is a WeakReference, so the state does not keep the grid
        /// alive even though the weak table already keys on it.
        /// </summary>
        private sealed class MissionGridObserverState
        {
            public readonly object Sync = new object();
            public WeakReference Grid;
            public string FormName;
            public string OwnerType;
            public MissionStateSnapshot LastSnapshot;
            public string PendingCause = string.Empty;
            public string PendingStackHash = string.Empty;
            /// <summary>
            /// PendingRow and PendingColumn start at -1, which lies outside any valid DataGridView
            /// index and so marks that no cell has been noted.
            /// </summary>
            public int PendingRow = -1;
            public int PendingColumn = -1;
            public bool SnapshotQueued;
            public long LastMutationTimestamp;
            public int SnapshotGeneration;
            public int PendingCount;
        }

        /// <summary>
        /// Captures one grid's mission at a moment. Raw rows and authoritative rows each carry
        /// their own structure and content hashes. The Ui and Mav groups of count, hash and details
        /// sit side by side for comparison, with UiMatchesMav and MavCacheComparable holding the
        /// comparison outcome.
        /// </summary>
        private sealed class MissionStateSnapshot
        {
            public int GridId;
            public string GridName;
            public string OwnerType;
            public int RowCount;
            public int ColumnCount;
            public string StructureText;
            public string StructureHash;
            public string ContentHash;
            public string AuthoritativeStructureHash;
            public string AuthoritativeContentHash;
            public string[] Rows;
            public string[] AuthoritativeRows;
            public string HomeLat;
            public string HomeLon;
            public string HomeAlt;
            public string DefaultAlt;
            public string WpRadius;
            public string MissionType;
            public int MavWpsCount;
            public string MavWpsHash;
            public string MavWpsDetails;
            public int UiMissionRowCount;
            public string UiMissionHash;
            public string UiMissionDetails;
            public int MavMissionRowCount;
            public string MavMissionHash;
            public string MavMissionDetails;
            public bool MavCacheComparable;
            public bool UiMatchesMav;
            public long CapturedUtcTicks;
        }

        /// <summary>
        /// Holds a long key with two text renderings, a full one and a mission one.
        /// </summary>
        private sealed class MavSnapshotEntry
        {
            public long Key;
            public string Full;
            public string Mission;
        }

        // 为 Begin/End/Cancel/Exception 提供统一 operationInstanceId 和生命周期时间。
        // 该对象只保存观测元数据，不拥有 Form/Grid/PointLatLng 等 UI 或地图对象。
        private sealed class OperationTraceContext
        {
            public string TraceId;
            public string Feature;
            public string StartEvent;
            public string LastEvent;
            public string TerminalEvent;
            public long StartUtcTicks;
            public long LastEventUtcTicks;
            public long TerminalUtcTicks;
            public long ExpiresUtcTicks;
            public long OperationEpoch;
            public int AuditCancelledLogged;
            public bool BeginCaptured;
            public bool TerminalCaptured;
            /// <summary>
            /// Begin and terminal snapshots are kept in separate int-keyed maps, so one trace can
            /// hold a before and after snapshot for each key.
            /// </summary>
            public Dictionary<int, MissionStateSnapshot> BeginSnapshots;
            public Dictionary<int, MissionStateSnapshot> TerminalSnapshots;
        }

        /// <summary>
        /// Line defaults to 0 and IlOffset to -1, so unset positions can be told apart from real
        /// ones.
        /// </summary>
        private class SourceEvidence
        {
            public int Line;
            public string File = string.Empty;
            public string Method = string.Empty;
            public int IlOffset = -1;
        }

        /// <summary>
        /// Extends source evidence with a compact stack text, which starts as an empty string
        /// rather than null.
        /// </summary>
        private sealed class ExceptionEvidence : SourceEvidence
        {
            public string CompactStack = string.Empty;
        }

        private sealed class StackEvidence
        {
            public string Hash = string.Empty;
            public string Text = string.Empty;
        }

        /// <summary>
        /// One queued log entry. Level, feature and event name sit next to an ordered field list,
        /// and IsMaintenance flags maintenance records.
        /// </summary>
        private sealed class PendingRecord
        {
            public long Sequence;
            public long UtcTicks;
            public int ThreadId;
            public Level Level;
            public string Feature;
            public string EventName;
            public List<FieldPair> Fields;
            public bool IsMaintenance;
        }

        private sealed class FieldPair
        {
            public string Key;
            public string Value;
        }

        /// <summary>
        /// Reports a slow section only when it runs at least the threshold. Faster runs leave no
        /// trace in the log.
        /// </summary>
        private sealed class PerformanceProbeScope : IDisposable
        {
            private readonly string _feature;
            private readonly string _operation;
            private readonly double _thresholdMilliseconds;
            private readonly object[] _fields;
            private readonly long _startTicks;
            private int _disposed;

            public PerformanceProbeScope(string feature, string operation, double thresholdMilliseconds, object[] fields)
            {
                _feature = SafeShort(feature, 128);
                _operation = SafeShort(operation, 160);
                // Negative thresholds are clamped to 0, and since elapsed time is never negative,
                // every disposal then records an event.
                _thresholdMilliseconds = Math.Max(0, thresholdMilliseconds);
                _fields = fields;
                _startTicks = Stopwatch.GetTimestamp();
            }

            public void Dispose()
            {
                // Exchange sets the flag and returns its old value in one atomic step. A second
                // Dispose, even on another thread, sees 1 and returns, so at most one Slow event
                // is recorded.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                // Any failure while measuring or building the event is swallowed, so disposing at
                // the end of a using block never throws.
                try
                {
                    // Converts Stopwatch ticks to milliseconds. For example, with a Frequency of
                    // 10,000,000 a difference of 2,500,000 ticks gives 250.0 ms.
                    double elapsedMs = (Stopwatch.GetTimestamp() - _startTicks) * 1000.0 / Stopwatch.Frequency;
                    // With a 300 ms threshold and a 250 ms run, this returns and nothing is
                    // recorded. A run of 300 ms or more falls through.
                    if (elapsedMs < _thresholdMilliseconds)
                    {
                        return;
                    }

                    // The caller's fields are copied first, then alternating key and value pairs
                    // are appended. A null field array yields only the four pairs added here.
                    List<object> fields = new List<object>();
                    if (_fields != null)
                    {
                        fields.AddRange(_fields);
                    }
                    fields.Add("bbEventClass");
                    fields.Add("observability");
                    fields.Add("bbForceKeep");
                    // bbForceKeep is passed as a boxed bool rather than text, and elapsedMs and
                    // thresholdMs are passed as doubles.
                    fields.Add(true);
                    fields.Add("elapsedMs");
                    fields.Add(elapsedMs);
                    fields.Add("thresholdMs");
                    fields.Add(_thresholdMilliseconds);
                    // The event name has the form Performance.<operation>.Slow. For an operation
                    // named Load that gives Performance.Load.Slow, recorded at Info level.
                    Record(_feature, "Performance." + _operation + ".Slow", Level.Info, fields.ToArray());
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Records Begin when constructed and End when disposed. Both events carry the same
        /// 32-hex-digit operationInstanceId, so the pair can be matched in the log.
        /// </summary>
        private sealed class OperationScope : IDisposable
        {
            private readonly string _feature;
            private readonly string _operation;
            private readonly long _startTicks;
            private readonly string _operationInstanceId;
            private readonly string _eventClass;
            private int _disposed;

            public OperationScope(string feature, string operation, object[] fields)
            {
                _feature = SafeShort(feature, 128);
                _operation = SafeShort(operation, 160);
                _startTicks = Stopwatch.GetTimestamp();
                // The N format yields 32 hexadecimal digits with no hyphens.
                _operationInstanceId = Guid.NewGuid().ToString("N");
                // The caller's bbEventClass is kept here so that End can carry it, since End does
                // not repeat the other Begin fields.
                _eventClass = ReadFieldText(fields, "bbEventClass");
                object[] beginFields = AppendFieldIfMissing(fields, "operationInstanceId", _operationInstanceId);
                // Begin is written from the constructor, so a scope that is created but never
                // disposed leaves a Begin with no matching End.
                Record(_feature, _operation + ".Begin", Level.Info, beginFields);
            }

            public void Dispose()
            {
                // The same atomic guard as in PerformanceProbeScope ensures at most one End event
                // per scope.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                // If timing throws, elapsedMs stays at 0.0 and End is still recorded.
                double elapsedMs = 0.0;
                try
                {
                    elapsedMs = (Stopwatch.GetTimestamp() - _startTicks) * 1000.0 / Stopwatch.Frequency;
                }
                catch
                {
                }

                // The two branches differ only in whether bbEventClass is present. A null or blank
                // class from the Begin fields leaves it out of End.
                if (!string.IsNullOrWhiteSpace(_eventClass))
                {
                    // Each End also reports the current value of _queuedCount, read with
                    // Volatile.Read, as blackBoxQueueDepth.
                    Record(_feature, _operation + ".End", Level.Info, new object[]
                    {
                        "bbEventClass", _eventClass,
                        "operationInstanceId", _operationInstanceId,
                        "elapsedMs", elapsedMs,
                        "blackBoxQueueDepth", Volatile.Read(ref _queuedCount)
                    });
                }
                else
                {
                    Record(_feature, _operation + ".End", Level.Info, new object[]
                    {
                        "operationInstanceId", _operationInstanceId,
                        "elapsedMs", elapsedMs,
                        "blackBoxQueueDepth", Volatile.Read(ref _queuedCount)
                    });
                }
            }
        }
    }
}
