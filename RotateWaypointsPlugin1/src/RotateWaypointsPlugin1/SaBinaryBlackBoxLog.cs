/*
 * Partial static logger code that sorts events into maintenance or standard by feature and event
 * name, reads flat key/value field arrays, and derives an operation id, phase and outcome from
 * event-name suffixes. Its public Record* helpers copy the caller's fields, append their own keys
 * and hand one alternating key/value array to Record, choosing Info, Warn or Error themselves;
 * nearly every helper catches all exceptions so logging does not throw into callers. It also
 * installs process-wide exception hooks, with first-chance exceptions filtered to this assembly
 * and rate-limited. Background writer, observer and bootstrap-supervisor threads are started here,
 * with the observer draining a bounded immediate queue and a bounded delayed schedule that share
 * static counters and a wake event.
 */
using System;
using System.Globalization;

namespace RotateWaypointsPlugin1
{
    internal static partial class SaBinaryBlackBoxLog
    {
        /// <summary>
        /// Returns true only for a fixed set of feature/event pairs, all compared ordinally and
        /// case-insensitively, and false for anything else. For example ("authstate",
        /// "reload.begin") is true, but ("AuthState", "ReloadAll") is false because the prefix
        /// check needs the dot after "Reload".
        /// </summary>
        private static bool IsMaintenanceEvent(string feature, string eventName)
        {
            // Null inputs become empty strings so the Equals and StartsWith calls below cannot
            // throw, and a null pair simply falls through to false.
            var normalizedFeature = feature ?? string.Empty;
            var normalizedEvent = eventName ?? string.Empty;

            // A prefix test, so any suffix after the operation name, such as ".Begin" or
            // ".Result", also counts as maintenance.
            if (normalizedFeature.Equals("AuthOffline", StringComparison.OrdinalIgnoreCase) &&
                normalizedEvent.StartsWith("EvaluateLocalOfflineLicense", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalizedFeature.Equals("AuthState", StringComparison.OrdinalIgnoreCase))
            {
                // "Reload" must match exactly or be followed by a dot, so a name such as
                // "ReloadCache" stays standard.
                bool exactMaintenanceEvent =
                    normalizedEvent.Equals("Reload", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.StartsWith("Reload.", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.StartsWith("EnsureLoaded.", StringComparison.OrdinalIgnoreCase);
                if (exactMaintenanceEvent)
                {
                    return true;
                }
            }

            // Only these four exact names qualify; a sibling such as "DeviceIdentity.Failed"
            // returns false.
            if (normalizedFeature.Equals("AuthDevice", StringComparison.OrdinalIgnoreCase))
            {
                bool maintenanceDeviceEvent =
                    normalizedEvent.Equals("DeviceIdentity.Begin", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.Equals("DeviceIdentity.Success", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.Equals("CheckCurrentDeviceStatus.Begin", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.Equals("Status.Result", StringComparison.OrdinalIgnoreCase);
                if (maintenanceDeviceEvent)
                {
                    return true;
                }
            }

            if (normalizedFeature.Equals("AuthLicense", StringComparison.OrdinalIgnoreCase))
            {
                // Periodic license refresh is maintenance chatter. Login, activation, manual activation, validate-saved-token,
                // offline-token and error events remain Standard unless they hit one of the other maintenance patterns.
                bool maintenanceLicenseEvent =
                    normalizedEvent.Equals("RefreshWithSession.Begin", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.Equals("RefreshOfflineProof.Begin", StringComparison.OrdinalIgnoreCase);
                if (maintenanceLicenseEvent)
                {
                    return true;
                }
            }

            // These two features match on the feature alone, whatever the event name, including a
            // null one.
            if (normalizedFeature.Equals("AuthCache", StringComparison.OrdinalIgnoreCase) ||
                normalizedFeature.Equals("AuthHttp", StringComparison.OrdinalIgnoreCase))
            {
                // Signed cache reads/writes and auth HTTP transport are high-volume authentication diagnostics.
                // Keep them in Maintenance, not in the default Standard customer log.
                return true;
            }

            // "KickHeartbeat" is a bare prefix with no dot, so "KickHeartbeatNow" also matches,
            // while "Heartbeat." requires the dot.
            if (normalizedFeature.Equals("BindingClient", StringComparison.OrdinalIgnoreCase))
            {
                bool maintenanceBindingEvent =
                    normalizedEvent.Equals("Start", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.Equals("Start.AlreadyStarted", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.StartsWith("KickHeartbeat", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.StartsWith("Heartbeat.", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.Equals("ReportUpdateReceipt", StringComparison.OrdinalIgnoreCase) ||
                    normalizedEvent.Equals("PostJsonAuthorized.Result", StringComparison.OrdinalIgnoreCase);
                if (maintenanceBindingEvent)
                {
                    return true;
                }
            }

            // Unknown features, and known features whose event missed every pattern, end up here.
            return false;
        }

        /// <summary>
        /// Reads the value for key and treats it as a flag: bool.TryParse accepts "true"/"false" in
        /// any case, so "False" returns false directly. Otherwise only "1", "yes" or "on" count as
        /// true; a missing key yields an empty string and therefore false, as does "0".
        /// </summary>
        private static bool HasTrueField(object[] fields, string key)
        {
            var value = ReadFieldText(fields, key);
            bool parsedBool;
            if (bool.TryParse(value, out parsedBool))
            {
                return parsedBool;
            }

            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Treats fields as a flat array of alternating keys and values and returns the first value
        /// whose key text matches ignoring case. For example {"a", 1, "B", true} with key "b" gives
        /// "True". A null value becomes an empty string, and any exception during the scan is
        /// swallowed and returns empty.
        /// </summary>
        private static string ReadFieldText(object[] fields, string key)
        {
            try
            {
                // Fewer than two elements cannot hold a key/value pair.
                if (fields == null || fields.Length < 2 || string.IsNullOrWhiteSpace(key)) return string.Empty;
                // Stepping by two over even indexes while i + 1 stays in range means a trailing
                // key with no value is ignored; with five elements only the pairs at indexes 0 and
                // 2 are checked.
                for (int i = 0; i + 1 < fields.Length; i += 2)
                {
                    if (string.Equals(Convert.ToString(fields[i], CultureInfo.InvariantCulture), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return Convert.ToString(fields[i + 1], CultureInfo.InvariantCulture) ?? string.Empty;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Strips the first listed suffix that the name ends with, case-insensitively, leaving the
        /// operation name: "Login.Success" gives "Login". Only one suffix is removed, so
        /// "A.Begin.End" gives "A.Begin". A name without a listed suffix, or a null name (which
        /// becomes empty), is returned as is.
        /// </summary>
        private static string DeriveOperationId(string eventName)
        {
            var name = eventName ?? string.Empty;
            string[] suffixes = { ".Begin", ".End", ".Success", ".Failed", ".Exception", ".Result", ".Blocked", ".Rejected", ".Timeout", ".Cancelled", ".Allowed", ".Completed" };
            for (int i = 0; i < suffixes.Length; i++)
            {
                if (name.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase))
                {
                    return name.Substring(0, name.Length - suffixes[i].Length);
                }
            }

            return name;
        }

        /// <summary>
        /// Maps only the text after the last dot to a phase word, case-insensitively. For example
        /// "Sync.Timeout" gives "failure", "Button.Click" gives "input", and "Reload" (no dot)
        /// gives "event".
        /// </summary>
        private static string DerivePhase(string eventName)
        {
            var name = eventName ?? string.Empty;
            int dot = name.LastIndexOf('.');
            // The second test catches a trailing dot such as "Reload.", which would otherwise
            // switch on an empty segment.
            if (dot < 0 || dot + 1 >= name.Length) return "event";
            switch (name.Substring(dot + 1).ToLowerInvariant())
            {
                case "begin": return "begin";
                case "end": return "end";
                case "success": return "success";
                case "failed": return "failure";
                case "exception": return "failure";
                case "timeout": return "failure";
                case "rejected": return "blocked";
                case "blocked": return "blocked";
                case "cancelled": return "cancel";
                case "completed": return "end";
                case "result": return "result";
                case "click": return "input";
                default: return "event";
            }
        }

        /// <summary>
        /// Suffixes decide first and the level is only a fallback. So "X.Success" logged at Error
        /// still gives "success", "Sync.Begin" at Warn gives "unknown", and any name without one of
        /// these suffixes gives "failure" when the level compares at or above Level.Error.
        /// </summary>
        private static string DeriveOutcome(string eventName, Level level)
        {
            var name = eventName ?? string.Empty;
            if (name.EndsWith(".Success", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".Allowed", StringComparison.OrdinalIgnoreCase)) return "success";
            if (name.EndsWith(".Failed", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".Exception", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".Timeout", StringComparison.OrdinalIgnoreCase)) return "failure";
            if (name.EndsWith(".Blocked", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".Rejected", StringComparison.OrdinalIgnoreCase)) return "blocked";
            if (name.EndsWith(".Cancelled", StringComparison.OrdinalIgnoreCase)) return "cancelled";
            if (level >= Level.Error) return "failure";
            return "unknown";
        }

        /// <summary>
        /// Always records at Level.Error, adding the exception type, message and stack after the
        /// caller's fields. A null exception still produces a record with empty values. Every
        /// failure is swallowed.
        /// </summary>
        public static void RecordException(string feature, string eventName, Exception ex, params object[] fields)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                // Caller fields go first, so a lookup through ReadFieldText would find a caller
                // key such as "message" before the one appended here.
                if (fields != null) payload.AddRange(fields);
                payload.Add("exceptionType");
                payload.Add(ex != null ? ex.GetType().FullName : "");
                payload.Add("message");
                payload.Add(ex != null ? ex.Message : "");
                payload.Add("stack");
                payload.Add(ex != null ? ex.StackTrace : "");
                // When no evidence is captured, the whole block of source, HResult, target,
                // compact stack and inner-type keys is left out rather than written empty.
                var evidence = CaptureExceptionEvidenceNoThrow(ex);
                if (evidence != null)
                {
                    payload.Add("exceptionSourceFile");
                    payload.Add(evidence.File);
                    payload.Add("exceptionSourceMethod");
                    payload.Add(evidence.Method);
                    payload.Add("exceptionSourceLine");
                    payload.Add(evidence.Line);
                    payload.Add("exceptionIlOffset");
                    payload.Add(evidence.IlOffset);
                    payload.Add("exceptionHResult");
                    payload.Add(ex != null ? ex.HResult : 0);
                    payload.Add("exceptionTarget");
                    payload.Add(ex != null ? SafeFirstChanceTargetNoThrow(ex) : string.Empty);
                    payload.Add("exceptionStack");
                    payload.Add(evidence.CompactStack);
                    payload.Add("innerExceptionTypes");
                    payload.Add(BuildInnerExceptionTypeChainNoThrow(ex));
                }
                Record(feature, eventName, Level.Error, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts are read in separate try blocks, so a failing property leaves only its own count
        /// at zero. The event name is "MissionGrid." followed by the phase passed through SafeShort
        /// with a limit of 80.
        /// </summary>
        public static void RecordMissionGridSnapshot(string feature, string phase, System.Windows.Forms.DataGridView grid, params object[] fields)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                if (fields != null) payload.AddRange(fields);
                int rows = 0;
                int realRows = 0;
                int cols = 0;
                try { rows = grid != null ? grid.Rows.Count : 0; } catch { }
                try { cols = grid != null ? grid.Columns.Count : 0; } catch { }
                // Subtracts the new-row placeholder when AllowUserToAddRows is set: 5 rows give
                // realRows 4. Math.Max keeps an empty grid at 0 rather than -1.
                try { realRows = grid != null ? Math.Max(0, rows - (grid.AllowUserToAddRows ? 1 : 0)) : 0; } catch { }
                payload.Add("rows"); payload.Add(rows);
                payload.Add("realRows"); payload.Add(realRows);
                payload.Add("columns"); payload.Add(cols);
                // grid.Name is read outside the inner guards, so if it throws the outer catch
                // drops the whole snapshot.
                payload.Add("gridName"); payload.Add(grid != null ? grid.Name : "");
                Record(feature, "MissionGrid." + SafeShort(phase, 80), Level.Info, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Has no try/catch of its own, so anything thrown by SafeShort or Record reaches the
        /// caller, unlike the other public helpers.
        /// </summary>
        public static void RecordCustomerMessage(string feature, string title, string message, string icon)
        {
            Record(feature, "CustomerMessage", Level.Info, "title", title, "message", SafeShort(message, 2048), "icon", icon);
        }

        /// <summary>
        /// Passes the caller's array straight through without copying, under the event name
        /// "Algorithm." plus the step passed through SafeShort with a limit of 120, always at Info.
        /// </summary>
        public static void RecordAlgorithmStep(string feature, string step, params object[] fields)
        {
            try
            {
                Record(feature, "Algorithm." + SafeShort(step, 120), Level.Info, fields);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The compiler fills the last three parameters with the call site's file path, member name
        /// and line unless the caller passes them. The bb-prefixed keys are appended after the
        /// caller's fields, and the result goes through RecordAlgorithmStep, so the event keeps its
        /// "Algorithm." prefix.
        /// </summary>
        public static void RecordAlgorithmStepDetailed(
            string feature,
            string step,
            object[] fields,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerMemberName] string sourceMethod = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                if (fields != null) payload.AddRange(fields);
                // GetFileName drops the directories, so a full path ending in "\Rotate.cs" is
                // stored as "Rotate.cs".
                payload.Add("bbSourceFile"); payload.Add(string.IsNullOrWhiteSpace(sourceFile) ? string.Empty : System.IO.Path.GetFileName(sourceFile));
                payload.Add("bbSourceMethod"); payload.Add(sourceMethod ?? string.Empty);
                payload.Add("bbSourceLine"); payload.Add(sourceLine);
                payload.Add("bbSourceOrigin"); payload.Add("caller-info");
                RecordAlgorithmStep(feature, step, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The ok flag both becomes an "ok" field and picks the level: Info when true, Warn when
        /// false.
        /// </summary>
        public static void RecordAlgorithmDecision(string feature, string decision, bool ok, params object[] fields)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                if (fields != null) payload.AddRange(fields);
                payload.Add("ok"); payload.Add(ok);
                Record(feature, "AlgorithmDecision." + SafeShort(decision, 100), ok ? Level.Info : Level.Warn, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same caller-info enrichment as RecordAlgorithmStepDetailed, then forwarded to
        /// RecordAlgorithmDecision, so the level still follows ok.
        /// </summary>
        public static void RecordAlgorithmDecisionDetailed(
            string feature,
            string decision,
            bool ok,
            object[] fields,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerMemberName] string sourceMethod = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                if (fields != null) payload.AddRange(fields);
                payload.Add("bbSourceFile"); payload.Add(string.IsNullOrWhiteSpace(sourceFile) ? string.Empty : System.IO.Path.GetFileName(sourceFile));
                payload.Add("bbSourceMethod"); payload.Add(sourceMethod ?? string.Empty);
                payload.Add("bbSourceLine"); payload.Add(sourceLine);
                payload.Add("bbSourceOrigin"); payload.Add("caller-info");
                RecordAlgorithmDecision(feature, decision, ok, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Always logs at Info whatever the value; a null unit is stored as an empty string, and
        /// the event name gets the "AlgorithmMetric." prefix.
        /// </summary>
        public static void RecordAlgorithmMetric(string feature, string metric, double value, string unit, params object[] fields)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                if (fields != null) payload.AddRange(fields);
                payload.Add("value"); payload.Add(value);
                payload.Add("unit"); payload.Add(unit ?? string.Empty);
                Record(feature, "AlgorithmMetric." + SafeShort(metric, 100), Level.Info, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hashes the trimmed text with SHA-256, keeps the result of ToHex on the hash with 12, and
        /// appends the untrimmed length. So " abc" and "abc" share the hash part but show len=4 and
        /// len=3. Null or whitespace gives an empty string, and any failure gives "hash-error".
        /// </summary>
        public static string Fingerprint(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value)) return string.Empty;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value.Trim()));
                    return ToHex(hash, 12) + ":len=" + value.Length.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                return "hash-error";
            }
        }

        /// <summary>
        /// The boundary text is used as the event name exactly as given, with no prefix and no
        /// SafeShort call; ok picks Info or Warn.
        /// </summary>
        public static void RecordFeatureBoundary(string feature, string boundary, bool ok, params object[] fields)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                if (fields != null) payload.AddRange(fields);
                payload.Add("ok"); payload.Add(ok);
                Record(feature, boundary, ok ? Level.Info : Level.Warn, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The feature is fixed to "Auth", which matches none of the features IsMaintenanceEvent
        /// checks, so these decisions never test as maintenance. A denied decision logs at Warn,
        /// and the reason is passed through SafeShort with a limit of 1024.
        /// </summary>
        public static void RecordAuthDecision(string eventName, bool allowed, string reason, params object[] fields)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                if (fields != null) payload.AddRange(fields);
                payload.Add("allowed"); payload.Add(allowed);
                payload.Add("reason"); payload.Add(SafeShort(reason, 1024));
                Record("Auth", eventName, allowed ? Level.Info : Level.Warn, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The level follows the ok argument only; statusCode is recorded as given and never
        /// inspected. The operation text becomes the event name, and the path goes through
        /// SafeUrlPath.
        /// </summary>
        public static void RecordHttp(string feature, string operation, string method, string pathOrUrl, int statusCode, long elapsedMs, bool ok, int requestBytes, int responseBytes, params object[] fields)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                if (fields != null) payload.AddRange(fields);
                payload.Add("method"); payload.Add(method);
                payload.Add("path"); payload.Add(SafeUrlPath(pathOrUrl));
                payload.Add("status"); payload.Add(statusCode);
                payload.Add("elapsedMs"); payload.Add(elapsedMs);
                payload.Add("ok"); payload.Add(ok);
                payload.Add("requestBytes"); payload.Add(requestBytes);
                payload.Add("responseBytes"); payload.Add(responseBytes);
                Record(feature, operation, ok ? Level.Info : Level.Warn, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the "AuthCache" feature, which IsMaintenanceEvent treats as maintenance for every
        /// event name. The path is reduced through SafeFileName before it is stored.
        /// </summary>
        public static void RecordAuthFile(string eventName, string path, bool ok, params object[] fields)
        {
            try
            {
                var payload = new System.Collections.Generic.List<object>();
                if (fields != null) payload.AddRange(fields);
                payload.Add("file"); payload.Add(SafeFileName(path));
                payload.Add("ok"); payload.Add(ok);
                Record("AuthCache", eventName, ok ? Level.Info : Level.Warn, payload.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries the AppDomain base directory, then the WinForms startup path, then the current
        /// directory, each in its own try so a failure moves on to the next. If none yields text it
        /// returns "."; when GetFullPath throws, the raw value is returned instead.
        /// </summary>
        private static string ResolveMissionPlannerRoot()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrWhiteSpace(baseDir))
                {
                    try { return System.IO.Path.GetFullPath(baseDir); }
                    catch { return baseDir; }
                }
            }
            catch
            {
            }

            try
            {
                var startup = System.Windows.Forms.Application.StartupPath;
                if (!string.IsNullOrWhiteSpace(startup))
                {
                    try { return System.IO.Path.GetFullPath(startup); }
                    catch { return startup; }
                }
            }
            catch
            {
            }

            try
            {
                var current = System.IO.Directory.GetCurrentDirectory();
                // GetCurrentDirectory already returns a fully qualified path, so no GetFullPath
                // step is needed here.
                if (!string.IsNullOrWhiteSpace(current)) return current;
            }
            catch
            {
            }

            return ".";
        }

        /// <summary>
        /// Interlocked.Exchange sets the flag and returns the old value, so only the first caller
        /// subscribes and later calls cannot add duplicate handlers. The flag is set before
        /// subscribing, so a failure part-way through is not retried by a later call.
        /// </summary>
        private static void InstallProcessExceptionCaptureNoThrow()
        {
            try
            {
                if (System.Threading.Interlocked.Exchange(ref _processExceptionCaptureInstalled, 1) != 0) return;

                // Records whether the runtime is terminating, then calls Flush with a 300 ms
                // limit. Only this hook calls Flush.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    try
                    {
                        var ex = e != null ? e.ExceptionObject as Exception : null;
                        RecordException("Process", "UnhandledException", ex, "isTerminating", e != null && e.IsTerminating);
                        Flush(TimeSpan.FromMilliseconds(300));
                    }
                    catch { }
                };

                System.Windows.Forms.Application.ThreadException += (s, e) =>
                {
                    try
                    {
                        RecordException("Process", "UIThreadException", e != null ? e.Exception : null);
                    }
                    catch { }
                };

                // The handler records the exception but does not call SetObserved, so the
                // runtime's handling of the unobserved task is left unchanged.
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
                {
                    try
                    {
                        RecordException("Process", "UnobservedTaskException", e != null ? e.Exception : null);
                    }
                    catch { }
                };

                // FirstChanceException fires for every thrown exception, including ones caught
                // later and ones thrown inside this logger. That is why the observer filters,
                // samples and guards against re-entry.
                AppDomain.CurrentDomain.FirstChanceException += (s, e) => ObserveFirstChanceExceptionNoThrow(e != null ? e.Exception : null);

                // Recorded only after all four subscriptions succeed; a throw in any of them skips
                // straight to the catch.
                Record("Process", "GlobalErrorHooks.Ready", Level.Info,
                    "unhandledExceptionHook", true,
                    "uiThreadExceptionHook", true,
                    "unobservedTaskExceptionHook", true,
                    "firstChanceExceptionHook", true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns at once when logging is disabled, shutting down, given null, or already inside a
        /// first-chance record. It then keeps only exceptions thrown from this assembly that pass
        /// the sampler, and logs them at Error under "FirstChance.PluginException".
        /// </summary>
        private static void ObserveFirstChanceExceptionNoThrow(Exception ex)
        {
            if (!_enabled || _shutdown || ex == null || _firstChanceReentry) return;

            try
            {
                if (!IsPluginOriginExceptionNoThrow(ex)) return;

                var signature = BuildFirstChanceSignatureNoThrow(ex);
                if (!ShouldKeepFirstChanceExceptionNoThrow(signature)) return;

                // The flag makes first-chance notifications raised while this record is being
                // written return at once, instead of recursing into another record.
                _firstChanceReentry = true;
                try
                {
                    var evidence = CaptureExceptionEvidenceNoThrow(ex);
                    Record("Process", "FirstChance.PluginException", Level.Error,
                        "exceptionType", ex.GetType().FullName,
                        "target", SafeFirstChanceTargetNoThrow(ex),
                        "hresult", ex.HResult,
                        "throwFile", evidence != null ? evidence.File : string.Empty,
                        "throwMethod", evidence != null ? evidence.Method : string.Empty,
                        "throwLine", evidence != null ? evidence.Line : 0,
                        "throwIlOffset", evidence != null ? evidence.IlOffset : -1,
                        "throwStack", evidence != null ? evidence.CompactStack : string.Empty,
                        "bbForceMaintenance", true,
                        "bbForceKeep", true);
                }
                finally
                {
                    _firstChanceReentry = false;
                }
            }
            catch
            {
                // Resets the flag here too, so an exception thrown during filtering or recording
                // cannot leave the guard stuck on.
                _firstChanceReentry = false;
            }
        }

        /// <summary>
        /// True only when the method that threw, from TargetSite, is declared in the same assembly
        /// as this class. A missing TargetSite or declaring type, or any error, gives false.
        /// </summary>
        private static bool IsPluginOriginExceptionNoThrow(Exception ex)
        {
            try
            {
                var site = ex != null ? ex.TargetSite : null;
                var declaringType = site != null ? site.DeclaringType : null;
                var assembly = declaringType != null ? declaringType.Assembly : null;
                return assembly != null && assembly == typeof(SaBinaryBlackBoxLog).Assembly;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds "type|target", for example "System.InvalidOperationException|Some.Type.Method",
        /// which is the deduplication key for the sampler.
        /// </summary>
        private static string BuildFirstChanceSignatureNoThrow(Exception ex)
        {
            try
            {
                return (ex != null ? ex.GetType().FullName : string.Empty) + "|" + SafeFirstChanceTargetNoThrow(ex);
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Formats the throwing method as declaring type name, a dot, then method name, passed
        /// through SafeShort with a limit of 240. A method with no declaring type produces a
        /// leading dot, such as ".Method".
        /// </summary>
        private static string SafeFirstChanceTargetNoThrow(Exception ex)
        {
            try
            {
                var site = ex != null ? ex.TargetSite : null;
                if (site == null) return string.Empty;
                return SafeShort((site.DeclaringType != null ? site.DeclaringType.FullName : string.Empty) + "." + site.Name, 240);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Applies two limits under one lock: at most 24 kept exceptions per one-minute window
        /// overall, and at most one per signature in any 60 seconds. For example, 30 distinct
        /// signatures in one minute keep the first 24 and drop 6. The same signature at 0 s and 30
        /// s keeps only the first; at 61 s it is kept again if the window still has room. Rejected
        /// calls update neither the count nor the timestamp.
        /// </summary>
        private static bool ShouldKeepFirstChanceExceptionNoThrow(string signature)
        {
            try
            {
                var now = DateTime.UtcNow.Ticks;
                var window = TimeSpan.FromMinutes(1).Ticks;
                var sampleWindow = TimeSpan.FromSeconds(60).Ticks;
                var normalized = string.IsNullOrWhiteSpace(signature) ? "unknown" : signature;
                lock (FirstChanceSampleLock)
                {
                    // The window restarts when it was never set, has run a full minute, or the
                    // clock moved backwards so that now is earlier than the window start.
                    if (_firstChanceWindowUtcTicks == 0 || now - _firstChanceWindowUtcTicks >= window || now < _firstChanceWindowUtcTicks)
                    {
                        _firstChanceWindowUtcTicks = now;
                        _firstChanceWindowCount = 0;
                    }
                    // The cap is checked before the per-signature map, so a full window drops the
                    // exception without refreshing its signature's timestamp.
                    if (_firstChanceWindowCount >= 24) return false;

                    long previous;
                    // A stored timestamp later than now, as after a backward clock jump, is not
                    // treated as a duplicate and is overwritten.
                    if (FirstChanceSampleUtcTicks.TryGetValue(normalized, out previous) && now >= previous && now - previous < sampleWindow) return false;
                    FirstChanceSampleUtcTicks[normalized] = now;
                    _firstChanceWindowCount++;

                    // Pruning runs only past 512 entries and removes only entries older than 10
                    // minutes or dated in the future, so recent entries are never evicted to make
                    // room.
                    if (FirstChanceSampleUtcTicks.Count > 512)
                    {
                        var stale = new System.Collections.Generic.List<string>();
                        foreach (var kv in FirstChanceSampleUtcTicks)
                        {
                            if (now < kv.Value || now - kv.Value > TimeSpan.FromMinutes(10).Ticks) stale.Add(kv.Key);
                        }
                        for (int i = 0; i < stale.Count; i++) FirstChanceSampleUtcTicks.Remove(stale[i]);
                    }
                    return true;
                }
            }
            catch
            {
                // Any failure drops the exception rather than risk recording it.
                return false;
            }
        }

        /// <summary>
        /// The check and set of _writerStarted are not atomic, so only one thread at a time may
        /// call this. The flag is set before Start, so a failed start is not retried. IsBackground
        /// lets the process exit without waiting for the thread, and the priority change is wrapped
        /// because it may be refused.
        /// </summary>
        private static void EnsureWriterStartedNoLock()
        {
            if (_writerStarted) return;

            _writerStarted = true;
            _writerThread = new System.Threading.Thread(WriterLoop);
            _writerThread.IsBackground = true;
            _writerThread.Name = "SA Binary BlackBox Writer";
            try { _writerThread.Priority = System.Threading.ThreadPriority.BelowNormal; } catch { }
            _writerThread.Start();
        }

        /// <summary>
        /// Starts at most one observer thread per non-null _observerThread, with the same
        /// non-atomic check as the writer, at Lowest priority.
        /// </summary>
        private static void EnsureObserverWorkerStartedNoLock()
        {
            if (_observerThread != null) return;
            _observerThread = new System.Threading.Thread(ObserverWorkerLoop);
            _observerThread.IsBackground = true;
            _observerThread.Name = "SA BlackBox Observer";
            try { _observerThread.Priority = System.Threading.ThreadPriority.Lowest; } catch { }
            _observerThread.Start();
        }

        /// <summary>
        /// The queue is bounded at 512 by a separate counter; when full, the action is discarded
        /// and counted in both _dropped and _droppedMaintenance. The counter is read and
        /// incremented separately, so concurrent callers can overshoot the bound slightly. Setting
        /// ObserverWake ends the worker's wait early.
        /// </summary>
        private static void QueueObserverWork(Action action)
        {
            if (action == null || _shutdown) return;
            try
            {
                if (System.Threading.Volatile.Read(ref _observerWorkCount) >= 512)
                {
                    System.Threading.Interlocked.Increment(ref _dropped);
                    System.Threading.Interlocked.Increment(ref _droppedMaintenance);
                    return;
                }
                ObserverWorkQueue.Enqueue(action);
                System.Threading.Interlocked.Increment(ref _observerWorkCount);
                ObserverWake.Set();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts the delay to Stopwatch ticks: 250 ms at a frequency of 10,000,000 ticks per
        /// second is 2,500,000 ticks, and a negative delay is clamped to zero, making the work due
        /// immediately. The list is capped at 512 under ObserverScheduleLock; a full list counts a
        /// drop and returns false.
        /// </summary>
        private static bool ScheduleObserverWorkNoThrow(int delayMilliseconds, Action action)
        {
            if (action == null || _shutdown) return false;
            try
            {
                long delayTicks = (long)(Math.Max(0, delayMilliseconds) * (double)System.Diagnostics.Stopwatch.Frequency / 1000.0);
                long due = System.Diagnostics.Stopwatch.GetTimestamp() + delayTicks;
                lock (ObserverScheduleLock)
                {
                    if (ScheduledObserverWorkQueue.Count >= 512)
                    {
                        System.Threading.Interlocked.Increment(ref _dropped);
                        System.Threading.Interlocked.Increment(ref _droppedMaintenance);
                        return false;
                    }
                    ScheduledObserverWorkQueue.Add(new ScheduledObserverWork { DueTimestamp = due, Action = action });
                    // Mirrors the list size into an interlocked counter so the count can be read
                    // without taking ObserverScheduleLock.
                    System.Threading.Interlocked.Exchange(ref _scheduledObserverWorkCount, ScheduledObserverWorkQueue.Count);
                }
                ObserverWake.Set();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans from the end so RemoveAt never shifts entries not yet visited, which also means
        /// due actions are returned newest first. It takes at most 32 due actions per call, deletes
        /// null entries, and tracks the earliest pending due time.
        /// </summary>
        private static System.Collections.Generic.List<Action> TakeDueObserverWorkNoThrow(out int waitMilliseconds)
        {
            var list = new System.Collections.Generic.List<Action>();
            waitMilliseconds = 500;
            try
            {
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                long earliest = long.MaxValue;
                lock (ObserverScheduleLock)
                {
                    for (int i = ScheduledObserverWorkQueue.Count - 1; i >= 0; i--)
                    {
                        var item = ScheduledObserverWorkQueue[i];
                        if (item == null || item.Action == null)
                        {
                            ScheduledObserverWorkQueue.RemoveAt(i);
                        }
                        else if (item.DueTimestamp <= now && list.Count < 32)
                        {
                            list.Add(item.Action);
                            ScheduledObserverWorkQueue.RemoveAt(i);
                        }
                        else if (item.DueTimestamp < earliest)
                        {
                            earliest = item.DueTimestamp;
                        }
                    }
                    System.Threading.Interlocked.Exchange(ref _scheduledObserverWorkCount, ScheduledObserverWorkQueue.Count);
                }
                if (list.Count > 0)
                {
                    // Zero tells the worker not to wait, since work was found.
                    waitMilliseconds = 0;
                    return list;
                }
                if (earliest != long.MaxValue)
                {
                    double millis = (earliest - now) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    // Rounds up and clamps to 1..500 ms, so 120.3 ms away becomes 121, and a due
                    // time already passed becomes 1.
                    waitMilliseconds = Math.Max(1, Math.Min(500, (int)Math.Ceiling(millis)));
                }
            }
            catch
            {
                waitMilliseconds = 500;
            }
            return list;
        }

        /// <summary>
        /// Each pass runs up to 32 immediate actions, then up to 32 due scheduled ones, each in its
        /// own try so one failing action cannot stop the rest. The loop exits only once shutdown is
        /// set and the immediate queue is empty; scheduled work is not part of that test.
        /// </summary>
        private static void ObserverWorkerLoop()
        {
            while (!_shutdown || !ObserverWorkQueue.IsEmpty)
            {
                try
                {
                    Action action;
                    int executed = 0;
                    while (executed < 32 && ObserverWorkQueue.TryDequeue(out action))
                    {
                        // Pairs with the increment in QueueObserverWork so the 512 bound tracks
                        // what is still queued.
                        System.Threading.Interlocked.Decrement(ref _observerWorkCount);
                        executed++;
                        try { action(); } catch { }
                    }

                    int wait;
                    var due = TakeDueObserverWorkNoThrow(out wait);
                    for (int i = 0; i < due.Count; i++)
                    {
                        executed++;
                        try { due[i](); } catch { }
                    }

                    // An idle pass waits on ObserverWake up to the computed time, so new work or
                    // the next due item wakes it. A busy pass only sleeps 1 ms before draining
                    // again.
                    if (executed == 0) ObserverWake.WaitOne(wait);
                    else System.Threading.Thread.Sleep(1);
                }
                catch
                {
                    // Pauses 50 ms after an unexpected error so a repeating failure cannot spin
                    // the thread.
                    try { System.Threading.Thread.Sleep(50); } catch { }
                }
            }
        }

        private static void EnsureBootstrapSupervisorStartedNoLock()
        {
            // CompareExchange makes the start atomic, so only the first caller creates the
            // supervisor thread even without an outer lock.
            if (System.Threading.Interlocked.CompareExchange(ref _bootstrapSupervisorStarted, 1, 0) != 0) return;
            var thread = new System.Threading.Thread(BootstrapSupervisorLoop);
            thread.IsBackground = true;
            thread.Name = "SA BlackBox Bootstrap Supervisor";
            try { thread.Priority = System.Threading.ThreadPriority.Lowest; } catch { }
            thread.Start();
        }

    }
}
