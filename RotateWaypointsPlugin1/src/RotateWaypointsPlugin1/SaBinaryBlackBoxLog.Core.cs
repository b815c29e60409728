using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// The core the other parts lean on: the public entry points, the shared counters and the
    /// small helpers. Record only classifies and queues; the writer thread
    /// (SaBinaryBlackBoxLog.Writer.cs) persists.
    /// </summary>
    internal static partial class SaBinaryBlackBoxLog
    {
        private const int UiLagProbeIntervalMilliseconds = 1000;
        private const int UiLagReportMilliseconds = 500;
        private const int UiIdleWorkMinIntervalMilliseconds = 250;
        private const int UiIdleWorkBatch = 16;
        private const uint RecordMagic = 0x31524253; // "SBR1" little-endian
        private const long MaxFileBytes = 4L * 1024L * 1024L;
        private const int MaxQueuedRecords = 8192;
        private const int MaxStringBytes = 8192;
        private const string BootstrapStatusFileName = "blackbox_status.txt";
        private const string InterpretationSchemaVersion = "bb-event-v2";
        private const string FeatureCatalogVersion = "feature-catalog-v1";
        private const string SourceMapId = "rwpg-plugin-source-v1";
        private const int MaintenanceSampleSeconds = 30;
        private const int MissionSnapshotRowChunkSize = 16;

        private static volatile bool _enabled;
        private static volatile bool _shutdown;
        [ThreadStatic] private static bool _observerReentry;
        [ThreadStatic] private static bool _firstChanceReentry;
        private static long _seq;
        private static int _queuedCount;
        private static int _queueHighWater;
        private static long _dropped;
        private static long _droppedBusiness;
        private static long _droppedMaintenance;
        private static int _observerWorkCount;
        private static int _scheduledObserverWorkCount;
        private static int _uiIdleWorkCount;
        private static long _enqueueMaxTicks;
        private static long _writerMaxTicks;
        private static long _writtenRecords;
        private static long _businessRecordsWritten;
        private static long _businessRecordsEnqueued;
        private static long _maintenanceRecordsEnqueued;
        private static long _lastDurableFlushedRecordCount;
        private static long _lastDurableFlushTimestamp;
        private static long _lastWriterHealthTimestamp;
        private static int _durableFlushRequested;
        private static int _writeFailures;
        private static string _logDirectory = string.Empty;
        private static string _currentPath = string.Empty;
        private static SaEncryptedBlackBoxWriter _encryptedWriter;
        private static Thread _writerThread;
        private static Thread _observerThread;
        private static bool _writerStarted;
        private static long _currentWriterOpenedUtcTicks;
        private static long _currentWriterOpenedWrittenRecords;
        private static long _currentWriterOpenedBusinessRecordsWritten;
        private static int _bootstrapSupervisorStarted;
        private static int _bootstrapReadyLogged;
        private static int _processExceptionCaptureInstalled;
        private static int _uiCaptureInstalled;
        private static long _firstChanceWindowUtcTicks;
        private static int _firstChanceWindowCount;
        private static long _missionOperationEpoch;
        private static long _latestMissionTraceExpiresUtcTicks;
        private static long _lastMissionPeriodicAuditUtcTicks;
        private static long _lastBootstrapStatusUtcTicks;
        private static long _identityCacheUntilUtcTicks;
        private static long _lastUiIdleWorkTimestamp;
        private static System.Windows.Forms.Timer _uiCaptureTimer;

        public static string LogDirectory
        {
            get { return _logDirectory ?? string.Empty; }
        }

        public static Guid CurrentSessionId
        {
            get { return SessionId; }
        }

        public static void Initialize(string pluginName, string pluginVersion)
        {
            lock (InitLock)
            {
                if (!string.IsNullOrWhiteSpace(pluginName)) _pluginName = SafeShort(pluginName, 128);
                _pluginVersion = SafeShort(pluginVersion, 128);
                if (string.IsNullOrWhiteSpace(_logDirectory))
                    _logDirectory = Path.Combine(SaBlackBoxKeyClient.ResolveBlackBoxDataRoot(), "log_blackbox");
                _enabled = true;
                EnsureWriterStartedNoLock();
                EnsureObserverWorkerStartedNoLock();
                EnsureBootstrapSupervisorStartedNoLock();
            }

            InstallProcessExceptionCaptureNoThrow();
            Record("Plugin", "BlackBox.Initialize", Level.Info,
                "bbForceKeep", true,
                "plugin", _pluginName,
                "version", _pluginVersion,
                "sessionId", SessionId.ToString("N"),
                "processId", ProcessId,
                "featureCatalogVersion", FeatureCatalogVersion,
                "featureCatalog", string.Join(";", FeatureCatalog));
        }

        /// <summary>
        /// Hooks the open forms now and on every UI tick, measures UI-thread lag with the same
        /// timer and drains the UI-idle queue. Must be called on the UI thread; later calls are
        /// ignored.
        /// </summary>
        public static void InstallUiCapture(Form mainForm)
        {
            if (Interlocked.Exchange(ref _uiCaptureInstalled, 1) != 0) return;
            try
            {
                Application.Idle += delegate { RunUiIdleWorkNoThrow(); };
                long lastTick = Stopwatch.GetTimestamp();
                _uiCaptureTimer = new System.Windows.Forms.Timer { Interval = UiLagProbeIntervalMilliseconds };
                _uiCaptureTimer.Tick += delegate
                {
                    long now = Stopwatch.GetTimestamp();
                    double lagMs = (now - lastTick) * 1000.0 / Stopwatch.Frequency - UiLagProbeIntervalMilliseconds;
                    lastTick = now;
                    if (lagMs >= UiLagReportMilliseconds)
                        RecordObserver("UIHealth", "UiThreadLag", lagMs >= 5 * UiLagReportMilliseconds ? Level.Error : Level.Warn,
                            "lagMs", lagMs, "intervalMs", UiLagProbeIntervalMilliseconds, "editing", IsUserEditingTextNoThrow());
                    ScanOpenForms();
                    RunUiIdleWorkNoThrow();
                };
                _uiCaptureTimer.Start();
                ScanOpenForms();
                Record("UICapture", "Install.Ready", Level.Info, "form", mainForm != null ? SafeControlName(mainForm) : string.Empty);
            }
            catch (Exception ex)
            {
                RecordException("UICapture", "Install.Exception", ex);
            }
        }

        public static IDisposable BeginOperation(string feature, string operation, params object[] fields)
        {
            return new OperationScope(feature, operation, fields);
        }

        public static IDisposable BeginPerformanceProbe(string feature, string operation, double thresholdMilliseconds, params object[] fields)
        {
            return new PerformanceProbeScope(feature, operation, thresholdMilliseconds, fields);
        }

        /// <summary>
        /// Classifies the event (maintenance tier, forced keep, operation id/phase/outcome, feature
        /// domain, trace and source position), then queues it for the writer thread. Maintenance
        /// chatter below Warn is sampled once per MaintenanceSampleSeconds per event name unless
        /// bbForceKeep is set. Never throws.
        /// </summary>
        public static void Record(string feature, string eventName, Level level, params object[] fields)
        {
            if (!_enabled || _shutdown) return;
            long started = Stopwatch.GetTimestamp();
            try
            {
                feature = SafeShort(feature, 128);
                eventName = SafeShort(eventName, 160);
                bool maintenance = HasTrueField(fields, "bbForceMaintenance") || IsMaintenanceEvent(feature, eventName);
                bool forceKeep = HasTrueField(fields, "bbForceKeep");
                if (maintenance && !forceKeep && level < Level.Warn && !ShouldKeepMaintenanceSampleNoThrow(feature, eventName))
                    return;

                if (Volatile.Read(ref _queuedCount) >= MaxQueuedRecords)
                {
                    Interlocked.Increment(ref _dropped);
                    if (maintenance) Interlocked.Increment(ref _droppedMaintenance);
                    else Interlocked.Increment(ref _droppedBusiness);
                    return;
                }

                OperationTraceContext trace = null;
                if (!_observerReentry)
                {
                    try { trace = PrepareOperationTraceNoThrow(feature, eventName, ReadFieldText(fields, "bbTraceId")); }
                    catch { trace = null; }
                }

                string domain = ResolveFeatureDomain(feature);
                object[] all = fields;
                all = AppendFieldIfMissing(all, "bbTier", maintenance ? "maintenance" : "standard");
                all = AppendFieldIfMissing(all, "bbEventClass", domain);
                all = AppendFieldIfMissing(all, "bbFeatureDomain", domain);
                all = AppendFieldIfMissing(all, "bbOperationId", DeriveOperationId(eventName));
                all = AppendFieldIfMissing(all, "bbPhase", DerivePhase(eventName));
                all = AppendFieldIfMissing(all, "bbOutcome", DeriveOutcome(eventName, level));
                all = AppendFieldIfMissing(all, "bbTraceId", trace != null ? trace.TraceId : GetLatestMissionTraceIdFastNoThrow());
                if (!maintenance && string.IsNullOrEmpty(ReadFieldText(fields, "bbSourceFile")))
                {
                    SourceEvidence source = CaptureCurrentSourceEvidenceNoThrow();
                    if (source != null)
                    {
                        all = AppendFieldIfMissing(all, "bbSourceFile", source.File);
                        all = AppendFieldIfMissing(all, "bbSourceMethod", source.Method);
                        all = AppendFieldIfMissing(all, "bbSourceLine", source.Line);
                        all = AppendFieldIfMissing(all, "bbSourceIlOffset", source.IlOffset);
                        all = AppendFieldIfMissing(all, "bbSourceOrigin", "stack");
                    }
                }

                PendingRecord rec = new PendingRecord
                {
                    Sequence = Interlocked.Increment(ref _seq),
                    UtcTicks = DateTime.UtcNow.Ticks,
                    ThreadId = Thread.CurrentThread.ManagedThreadId,
                    Level = level,
                    Feature = feature,
                    EventName = eventName,
                    Fields = BuildFields(all),
                    IsMaintenance = maintenance
                };
                Queue.Enqueue(rec);
                UpdateMax(ref _queueHighWater, Interlocked.Increment(ref _queuedCount));
                if (maintenance) Interlocked.Increment(ref _maintenanceRecordsEnqueued);
                else Interlocked.Increment(ref _businessRecordsEnqueued);
                Wake.Set();

                if (trace != null) ObserveOperationBoundaryAfterRecordNoThrow(trace, eventName);
            }
            catch
            {
            }
            finally
            {
                try { UpdateMax(ref _enqueueMaxTicks, Stopwatch.GetTimestamp() - started); } catch { }
            }
        }

        /// <summary>
        /// Asks for a durable flush and waits until the writer has drained the queue or the
        /// timeout passes. Returns whether the queue was drained.
        /// </summary>
        internal static bool Flush(TimeSpan timeout)
        {
            try
            {
                Interlocked.Exchange(ref _durableFlushRequested, 1);
                Stopwatch wait = Stopwatch.StartNew();
                do
                {
                    Wake.Set();
                    if (Volatile.Read(ref _queuedCount) == 0) return true;
                    Thread.Sleep(10);
                }
                while (wait.Elapsed < timeout);
            }
            catch { }
            return Volatile.Read(ref _queuedCount) == 0;
        }

        /// <summary>
        /// Closes the open segment so it becomes a finished, uploadable file; the next record
        /// opens a new one. Returns false when no segment was open.
        /// </summary>
        internal static bool TryRotateCurrentSegmentNoThrow()
        {
            try
            {
                lock (InitLock)
                {
                    if (_encryptedWriter == null) return false;
                    try { _encryptedWriter.Flush(true); } catch { }
                    try { _encryptedWriter.FinalizeAndClose(); }
                    catch { try { _encryptedWriter.Dispose(); } catch { } }
                    _encryptedWriter = null;
                    _currentPath = string.Empty;
                    Interlocked.Exchange(ref _currentWriterOpenedUtcTicks, 0L);
                    return true;
                }
            }
            catch { return false; }
        }

        private static bool ShouldKeepMaintenanceSampleNoThrow(string feature, string eventName)
        {
            try
            {
                string key = feature + "|" + eventName;
                long now = DateTime.UtcNow.Ticks;
                lock (MaintenanceSampleLock)
                {
                    long last;
                    if (MaintenanceSampleUtcTicks.TryGetValue(key, out last) && now >= last && now - last < TimeSpan.FromSeconds(MaintenanceSampleSeconds).Ticks)
                        return false;
                    MaintenanceSampleUtcTicks[key] = now;
                    if (MaintenanceSampleUtcTicks.Count > 1024) MaintenanceSampleUtcTicks.Clear();
                    return true;
                }
            }
            catch { return true; }
        }

        private static void NotifyEncryptionKeyAvailable()
        {
            // A writer that could not open a segment for lack of a key retries on its next wake.
            if (_encryptedWriter == null && Volatile.Read(ref _queuedCount) > 0) Wake.Set();
        }

        private static void QueueUiIdleWorkNoThrow(Action action)
        {
            if (action == null || _shutdown) return;
            try
            {
                if (Volatile.Read(ref _uiIdleWorkCount) >= 512)
                {
                    Interlocked.Increment(ref _dropped);
                    Interlocked.Increment(ref _droppedMaintenance);
                    return;
                }
                UiIdleWorkQueue.Enqueue(action);
                Interlocked.Increment(ref _uiIdleWorkCount);
            }
            catch { }
        }

        private static void RunUiIdleWorkNoThrow()
        {
            try
            {
                long now = Stopwatch.GetTimestamp();
                long last = Interlocked.Read(ref _lastUiIdleWorkTimestamp);
                if (last > 0 && (now - last) * 1000.0 / Stopwatch.Frequency < UiIdleWorkMinIntervalMilliseconds) return;
                Interlocked.Exchange(ref _lastUiIdleWorkTimestamp, now);
                Action action;
                for (int i = 0; i < UiIdleWorkBatch && UiIdleWorkQueue.TryDequeue(out action); i++)
                {
                    Interlocked.Decrement(ref _uiIdleWorkCount);
                    try { action(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// True while the focused control of the active form is an editable text box (a grid cell
        /// editor counts too), so audits that read the grid can wait.
        /// </summary>
        private static bool IsUserEditingTextNoThrow()
        {
            try
            {
                Form active = Form.ActiveForm;
                Control control = active != null ? active.ActiveControl : null;
                ContainerControl container = control as ContainerControl;
                while (container != null && container.ActiveControl != null)
                {
                    control = container.ActiveControl;
                    container = control as ContainerControl;
                }
                TextBoxBase text = control as TextBoxBase;
                return text != null && !text.ReadOnly && text.Enabled && text.Focused;
            }
            catch { return false; }
        }

        private static void RecordUserActionNoThrow(string formName, Control control, string eventName)
        {
            try
            {
                string feature = ResolveFeatureHint((formName ?? string.Empty) + " | " + SafeControlName(control) + " | " + (control != null ? control.Text : string.Empty) + " | " + (control != null ? control.GetType().Name : string.Empty));
                string domain = ResolveFeatureDomain(feature);
                string eventClass = domain.Equals("support", StringComparison.OrdinalIgnoreCase)
                    ? "support"
                    : (domain.Equals("business", StringComparison.OrdinalIgnoreCase) && !feature.Equals("UIAction", StringComparison.OrdinalIgnoreCase) ? "business" : "observability");
                Record("UserAction", eventName, Level.Info, "bbEventClass", eventClass, "bbFeatureId", feature, "bbFeatureDomain", domain, "featureHint", feature, "form", formName, "name", SafeControlName(control), "text", control != null ? control.Text : string.Empty, "type", control != null ? control.GetType().Name : string.Empty);
            }
            catch { }
        }

        /// <summary>Unlisted features, including the "UIAction" fallback, count as business.</summary>
        private static string ResolveFeatureDomain(string feature)
        {
            string domain;
            return !string.IsNullOrWhiteSpace(feature) && FeatureDomains.TryGetValue(feature, out domain) ? domain : "business";
        }

        private static string SafeShort(string value, int maxChars)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length > maxChars ? value.Substring(0, Math.Max(0, maxChars)) : value;
        }

        private static int SafeProcessId()
        {
            try { return Process.GetCurrentProcess().Id; }
            catch { return 0; }
        }

        private static string ToHex(byte[] bytes, int count)
        {
            if (bytes == null) return string.Empty;
            int n = Math.Min(Math.Max(0, count), bytes.Length);
            StringBuilder sb = new StringBuilder(n * 2);
            for (int i = 0; i < n; i++) sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>Keeps only the path of a URL: no scheme, host, user info, query or fragment.</summary>
        private static string SafeUrlPath(string pathOrUrl)
        {
            try
            {
                string text = pathOrUrl ?? string.Empty;
                Uri uri;
                if (Uri.TryCreate(text, UriKind.Absolute, out uri) && !string.IsNullOrEmpty(uri.Host)) text = uri.AbsolutePath;
                int cut = text.IndexOfAny(new[] { '?', '#' });
                if (cut >= 0) text = text.Substring(0, cut);
                return SafeShort(text, 256);
            }
            catch { return string.Empty; }
        }

        private static string SafeFileName(string path)
        {
            try { return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileName(path); }
            catch { return string.Empty; }
        }

        private static readonly uint[] Crc32Table = BuildCrc32Table();

        private static uint[] BuildCrc32Table()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>IEEE 802.3 CRC-32 (the zip polynomial) of buf[offset..offset+count).</summary>
        internal static uint Crc32(byte[] buf, int offset, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++) crc = Crc32Table[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        /// <summary>Int32 byte length, then the UTF-8 bytes; null is written as length 0.</summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ConvertField(object value)
        {
            try
            {
                if (value == null) return string.Empty;
                string text = value as string;
                if (text != null) return text;
                if (value is bool) return (bool)value ? "true" : "false";
                if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
                if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
                if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
                byte[] bytes = value as byte[];
                if (bytes != null) return "bytes:" + bytes.Length.ToString(CultureInfo.InvariantCulture);
                Exception ex = value as Exception;
                if (ex != null) return ex.GetType().FullName + ": " + ex.Message;
                IFormattable formattable = value as IFormattable;
                if (formattable != null) return formattable.ToString(null, CultureInfo.InvariantCulture);
                IEnumerable items = value as IEnumerable;
                if (items != null)
                {
                    List<string> parts = new List<string>();
                    foreach (object item in items)
                    {
                        if (parts.Count >= 64) { parts.Add("..."); break; }
                        parts.Add(ConvertField(item));
                    }
                    return "[" + string.Join(",", parts) + "]";
                }
                return value.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Secrets never reach disk in clear: token, password, secret and authorization values
        /// become a fingerprint, and e-mail addresses are fingerprinted after lower-casing.
        /// Flags such as tokenPresent keep their value.
        /// </summary>
        private static string SanitizeFieldValue(string key, string value)
        {
            string k = (key ?? string.Empty).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(value) || k.StartsWith("bb", StringComparison.Ordinal)) return value ?? string.Empty;
            if (k.EndsWith("email", StringComparison.Ordinal)) return "sha256:" + Fingerprint(value.Trim().ToLowerInvariant());
            if (k.EndsWith("token", StringComparison.Ordinal) || k.Contains("password") || k.Contains("secret") || k == "authorization" || k == "bearer")
                return "sha256:" + Fingerprint(value);
            return value;
        }

        /// <summary>
        /// The first "key": value of the text, in any case, as a string (quoted strings unescaped,
        /// numbers and literals as written). Empty when absent.
        /// </summary>
        private static string JsonGetSimple(string json, string key)
        {
            try
            {
                if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return string.Empty;
                int i = json.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
                if (i < 0) return string.Empty;
                i = json.IndexOf(':', i + key.Length + 2);
                if (i < 0) return string.Empty;
                i++;
                while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
                if (i >= json.Length) return string.Empty;
                if (json[i] == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    for (int j = i + 1; j < json.Length; j++)
                    {
                        char c = json[j];
                        if (c == '"') return sb.ToString();
                        if (c == '\\' && j + 1 < json.Length)
                        {
                            char e = json[++j];
                            if (e == 'u' && j + 4 < json.Length) { sb.Append((char)Convert.ToInt32(json.Substring(j + 1, 4), 16)); j += 4; }
                            else sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e);
                        }
                        else sb.Append(c);
                    }
                    return string.Empty;
                }
                int end = i;
                while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']' && !char.IsWhiteSpace(json[end])) end++;
                string literal = json.Substring(i, end - i);
                return literal == "null" ? string.Empty : literal;
            }
            catch { return string.Empty; }
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            for (int i = 0; i < values.Length; i++)
                if (!string.IsNullOrWhiteSpace(values[i])) return values[i];
            return string.Empty;
        }
    }
}
