/*
 * Builds diagnostic evidence for the black-box log: it finds the current mission trace id, tags
 * critical observer events before recording them, and captures caller and exception source
 * locations and compact call stacks. It also locates the mission command grid in the host's window
 * tree and reads its coordinates as normalized text. It reads the link's waypoint collection
 * through reflection into the same line format, so UI and vehicle-side fingerprints can be
 * compared. The trace-id readers share OperationTraceLock and the trace dictionary, and the grid
 * registry is guarded by MissionGridRegistryLock. Every helper catches its own exceptions and
 * returns an empty or neutral value, so logging never throws into the caller.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
namespace RotateWaypointsPlugin1
{
    internal static partial class SaBinaryBlackBoxLog
    {
        /// <summary>
        /// Lock-free read of the cached latest trace id. The expiry is read with Interlocked.Read
        /// so a 64-bit tick value is never torn, and CompareExchange with null/null is used as an
        /// atomic read of the reference. A non-positive expiry means nothing has been set, and a
        /// past expiry means the id is stale; both give an empty string rather than null.
        /// </summary>
        private static string GetLatestMissionTraceIdFastNoThrow()
        {
            try
            {
                long expires = Interlocked.Read(ref _latestMissionTraceExpiresUtcTicks);
                if (expires <= 0 || DateTime.UtcNow.Ticks > expires)
                    return string.Empty;
                return Interlocked.CompareExchange(ref _latestMissionTraceId, null, null) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Slower, authoritative lookup that runs under OperationTraceLock. Expired entries are
        /// purged first, then an active "WaypointShift" trace is preferred. Failing that, the live
        /// trace with the largest LastEventUtcTicks wins. Example: traces A (last event at 100) and
        /// B (at 250), both unexpired and neither keyed WaypointShift, gives B's id. With no live
        /// traces it returns an empty string.
        /// </summary>
        private static string GetLatestMissionTraceIdNoThrow()
        {
            try
            {
                lock (OperationTraceLock)
                {
                    long now = DateTime.UtcNow.Ticks;
                    CleanupExpiredOperationTracesNoThrow(now);
                    OperationTraceContext context;
                    // An entry counts as live while ExpiresUtcTicks is at or after now, which
                    // matches the purge rule that only removes entries strictly before now.
                    if (ActiveOperationTraces.TryGetValue("WaypointShift", out context) &&
                        context != null && context.ExpiresUtcTicks >= now)
                    {
                        return context.TraceId;
                    }
                    OperationTraceContext best = null;
                    foreach (KeyValuePair<string, OperationTraceContext> pair in ActiveOperationTraces)
                    {
                        OperationTraceContext current = pair.Value;
                        if (current == null || current.ExpiresUtcTicks < now)
                            continue;
                        if (best == null || current.LastEventUtcTicks > best.LastEventUtcTicks)
                            best = current;
                    }
                    return best != null ? best.TraceId : string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Removes null and expired entries from ActiveOperationTraces; the caller shown here
        /// invokes it while holding OperationTraceLock. Keys are collected first and removed
        /// afterwards, so the collection is not modified while it is being enumerated.
        /// </summary>
        private static void CleanupExpiredOperationTracesNoThrow(long now)
        {
            try
            {
                List<string> expired = new List<string>();
                foreach (KeyValuePair<string, OperationTraceContext> pair in ActiveOperationTraces)
                {
                    if (pair.Value == null || pair.Value.ExpiresUtcTicks < now)
                        expired.Add(pair.Key);
                }
                for (int i = 0; i < expired.Count; i++)
                    ActiveOperationTraces.Remove(expired[i]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Treats fields as alternating key/value pairs and appends key and value only when no
        /// existing key matches, ignoring case. Null values and blank strings are not added.
        /// Example: ["op", 1] plus ("bbForceKeep", true) gives ["op", 1, "bbForceKeep", true]; a
        /// second call with the same key returns the array unchanged. A trailing unpaired element
        /// is never treated as a key. On any exception the original array is returned.
        /// </summary>
        private static object[] AppendFieldIfMissing(object[] fields, string key, object value)
        {
            if (value == null)
                return fields;
            string textValue = value as string;
            if (textValue != null && string.IsNullOrWhiteSpace(textValue))
                return fields;
            try
            {
                if (fields != null)
                {
                    for (int i = 0; i + 1 < fields.Length; i += 2)
                    {
                        // Keys are compared as invariant-culture text, so a non-string key object
                        // is matched by its string form.
                        if (string.Equals(Convert.ToString(fields[i], CultureInfo.InvariantCulture), key, StringComparison.OrdinalIgnoreCase))
                            return fields;
                    }
                }
                int oldLength = fields != null ? fields.Length : 0;
                // A new array is always allocated, so the caller's array is never mutated in
                // place.
                object[] result = new object[oldLength + 2];
                if (oldLength > 0)
                    Array.Copy(fields, result, oldLength);
                result[oldLength] = key;
                result[oldLength + 1] = value;
                return result;
            }
            catch
            {
                return fields;
            }
        }

        /// <summary>
        /// Records an observer event with _observerReentry set for the duration of the Record call.
        /// The previous flag value is saved and restored in finally, so nested calls unwind
        /// correctly and a throwing Record cannot leave the flag set. Critical evidence gets a
        /// bbForceKeep=true field, unless the caller already supplied that key.
        /// </summary>
        private static void RecordObserver(string feature, string eventName, Level level, params object[] fields)
        {
            bool oldReentry = _observerReentry;
            try
            {
                _observerReentry = true;
                object[] writeFields = fields;
                if (IsCriticalObserverEvidence(feature, eventName))
                    writeFields = AppendFieldIfMissing(writeFields, "bbForceKeep", true);
                Record(feature, eventName, level, writeFields);
            }
            catch
            {
            }
            finally
            {
                _observerReentry = oldReentry;
            }
        }

        /// <summary>
        /// Only feature "MissionObserve" qualifies. Event names match by case-insensitive prefix
        /// for the StateDelta, StateSnapshot and "OperationTrace." families, and by exact match for
        /// the three named convergence and baseline events. A null event name is treated as empty
        /// and so never matches.
        /// </summary>
        private static bool IsCriticalObserverEvidence(string feature, string eventName)
        {
            try
            {
                if (!string.Equals(feature, "MissionObserve", StringComparison.OrdinalIgnoreCase))
                    return false;
                string action = eventName ?? string.Empty;
                return action.StartsWith("StateDelta", StringComparison.OrdinalIgnoreCase) ||
                       action.StartsWith("StateSnapshot", StringComparison.OrdinalIgnoreCase) ||
                       action.StartsWith("OperationTrace.", StringComparison.OrdinalIgnoreCase) ||
                       action.Equals("MissionGrid.BaselineReady", StringComparison.OrdinalIgnoreCase) ||
                       action.Equals("UiMavCache.Diverged", StringComparison.OrdinalIgnoreCase) ||
                       action.Equals("UiState.ConvergedToMavCache", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks the DeclaringType chain, so frames in types nested inside SaBinaryBlackBoxLog are
        /// also recognized as the logger's own and skipped by the stack capture code.
        /// </summary>
        private static bool IsBlackBoxLoggerTypeNoThrow(Type type)
        {
            try
            {
                Type current = type;
                while (current != null)
                {
                    if (current == typeof(SaBinaryBlackBoxLog))
                        return true;
                    current = current.DeclaringType;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Finds the first caller frame outside the logger that belongs to this assembly. Skipping
        /// one frame drops this method itself, and the loop then passes over logger frames and
        /// frames from other assemblies, such as framework or host code. Returns null if no frame
        /// qualifies.
        /// </summary>
        private static SourceEvidence CaptureCurrentSourceEvidenceNoThrow()
        {
            try
            {
                StackTrace trace = new StackTrace(1, true);
                StackFrame[] frames = trace.GetFrames();
                if (frames == null) return null;
                for (int i = 0; i < frames.Length; i++)
                {
                    MethodBase method = frames[i].GetMethod();
                    if (method == null) continue;
                    Type declaring = method.DeclaringType;
                    if (IsBlackBoxLoggerTypeNoThrow(declaring)) continue;
                    if (declaring == null || declaring.Assembly != typeof(SaBinaryBlackBoxLog).Assembly) continue;
                    return SourceEvidenceFromFrameNoThrow(frames[i], method);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Builds a compact stack for an exception from up to 24 frames that have a resolvable
        /// method; frames without one are neither written nor counted. The source location is the
        /// first frame from this assembly, falling back to the topmost frame. If no location can be
        /// built, Method comes from SafeFirstChanceTargetNoThrow, the line is 0 and the IL offset
        /// is -1.
        /// </summary>
        private static ExceptionEvidence CaptureExceptionEvidenceNoThrow(Exception ex)
        {
            if (ex == null) return null;
            try
            {
                StackTrace trace = new StackTrace(ex, true);
                StackFrame[] frames = trace.GetFrames();
                StackFrame best = null;
                MethodBase bestMethod = null;
                StringBuilder compact = new StringBuilder();
                int written = 0;
                if (frames != null)
                {
                    for (int i = 0; i < frames.Length && written < 24; i++)
                    {
                        StackFrame frame = frames[i];
                        MethodBase method = frame.GetMethod();
                        if (method == null) continue;
                        Type declaring = method.DeclaringType;
                        bool own = declaring != null && declaring.Assembly == typeof(SaBinaryBlackBoxLog).Assembly;
                        if (best == null && own)
                        {
                            best = frame;
                            bestMethod = method;
                        }
                        // Frames are joined with " <- ", giving text such as
                        // "Ns.Type.Run(Form1.cs:42) <- Ns.Type.Main(Program.cs:10)". The file name
                        // appears only when symbols supply one, and the line appears only when it
                        // is positive.
                        if (compact.Length > 0) compact.Append(" <- ");
                        compact.Append(declaring != null ? declaring.FullName : string.Empty);
                        compact.Append('.');
                        compact.Append(method.Name);
                        string file = frame.GetFileName();
                        int line = frame.GetFileLineNumber();
                        if (!string.IsNullOrWhiteSpace(file))
                        {
                            compact.Append('(');
                            compact.Append(Path.GetFileName(file));
                            if (line > 0)
                            {
                                compact.Append(':');
                                compact.Append(line.ToString(CultureInfo.InvariantCulture));
                            }
                            compact.Append(')');
                        }
                        written++;
                    }
                }
                if (best == null && frames != null && frames.Length > 0)
                {
                    best = frames[0];
                    bestMethod = best.GetMethod();
                }
                SourceEvidence source = best != null ? SourceEvidenceFromFrameNoThrow(best, bestMethod) : null;
                return new ExceptionEvidence
                {
                    File = source != null ? source.File : string.Empty,
                    Method = source != null ? source.Method : SafeFirstChanceTargetNoThrow(ex),
                    Line = source != null ? source.Line : 0,
                    IlOffset = source != null ? source.IlOffset : -1,
                    CompactStack = SafeShort(compact.ToString(), 16000)
                };
            }
            catch
            {
                // The fallback still names the exception's target method, so an event is not left
                // without any location.
                return new ExceptionEvidence { Method = SafeFirstChanceTargetNoThrow(ex), CompactStack = string.Empty };
            }
        }

        /// <summary>
        /// Turns a frame into a file name without directory, a "Type.Method" name, a line number
        /// and an IL offset. The dot is inserted only when both parts are non-empty, so a frame
        /// without a declaring type yields just the method name. A negative line is clamped to 0,
        /// while the IL offset is passed through unchanged.
        /// </summary>
        private static SourceEvidence SourceEvidenceFromFrameNoThrow(StackFrame frame, MethodBase method)
        {
            try
            {
                if (frame == null) return null;
                if (method == null) method = frame.GetMethod();
                Type declaring = method != null ? method.DeclaringType : null;
                string declaringName = declaring != null ? declaring.FullName : string.Empty;
                string methodName = method != null ? method.Name : string.Empty;
                string file = frame.GetFileName();
                return new SourceEvidence
                {
                    File = SafeShort(string.IsNullOrWhiteSpace(file) ? string.Empty : Path.GetFileName(file), 260),
                    Method = SafeShort(declaringName + (declaringName.Length > 0 && methodName.Length > 0 ? "." : string.Empty) + methodName, 360),
                    Line = Math.Max(0, frame.GetFileLineNumber()),
                    IlOffset = frame.GetILOffset()
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the inner exception types, starting below ex itself and stopping after 8. Example:
        /// an outer exception wrapping an IOException that wraps a Win32Exception gives
        /// "System.IO.IOException -&gt; System.ComponentModel.Win32Exception". An exception with no
        /// inner exception gives an empty string.
        /// </summary>
        private static string BuildInnerExceptionTypeChainNoThrow(Exception ex)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                Exception current = ex != null ? ex.InnerException : null;
                for (int i = 0; current != null && i < 8; current = current.InnerException, i++)
                {
                    if (sb.Length > 0) sb.Append(" -> ");
                    sb.Append(current.GetType().FullName);
                }
                return SafeShort(sb.ToString(), 1600);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Captures the current call stack, skipping this method's frame and any logger frames, and
        /// keeping up to 18 frames in the same compact format as exception stacks. Unlike source
        /// capture it keeps frames from other assemblies. The fingerprint of the text is always
        /// returned; the text itself is returned only when forceFull is set or the per-hash sampler
        /// allows it. This keeps repeated identical stacks down to a hash.
        /// </summary>
        private static StackEvidence CaptureCallStackEvidence(bool forceFull)
        {
            try
            {
                StackTrace trace = new StackTrace(1, true);
                StringBuilder compact = new StringBuilder();
                StackFrame[] frames = trace.GetFrames();
                if (frames != null)
                {
                    int written = 0;
                    for (int i = 0; i < frames.Length && written < 18; i++)
                    {
                        MethodBase frameMethod = frames[i].GetMethod();
                        if (frameMethod == null) continue;
                        Type type = frameMethod.DeclaringType;
                        if (IsBlackBoxLoggerTypeNoThrow(type)) continue;
                        if (compact.Length > 0) compact.Append(" <- ");
                        compact.Append(type != null ? type.FullName : string.Empty);
                        compact.Append('.');
                        compact.Append(frameMethod.Name);
                        string file = frames[i].GetFileName();
                        int line = frames[i].GetFileLineNumber();
                        if (!string.IsNullOrWhiteSpace(file))
                        {
                            compact.Append('(');
                            compact.Append(Path.GetFileName(file));
                            if (line > 0)
                            {
                                compact.Append(':');
                                compact.Append(line.ToString(CultureInfo.InvariantCulture));
                            }
                            compact.Append(')');
                        }
                        written++;
                    }
                }
                string text = SafeShort(compact.ToString(), 12000);
                string hash = Fingerprint(text);
                bool full = forceFull || ShouldEmitFullStackNoThrow(hash);
                return new StackEvidence { Hash = hash, Text = full ? text : string.Empty };
            }
            catch
            {
                // On failure an empty StackEvidence is returned, never null, so callers can read
                // its members without a null check.
                return new StackEvidence();
            }
        }

        /// <summary>
        /// Rate-limits full stack text per fingerprint to one emission every 5 seconds. A
        /// suppressed call does not refresh the stored time. Example: the same hash at t=0s emits,
        /// at t=3s is suppressed, and at t=6s emits again, because the last recorded time is still
        /// 0s. A blank hash never emits, and an internal failure errs toward emitting.
        /// </summary>
        private static bool ShouldEmitFullStackNoThrow(string hash)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hash))
                    return false;
                long now = DateTime.UtcNow.Ticks;
                lock (StackSampleLock)
                {
                    long last;
                    if (StackSampleUtcTicks.TryGetValue(hash, out last))
                    {
                        if (now - last < TimeSpan.FromSeconds(5).Ticks)
                            return false;
                    }
                    StackSampleUtcTicks[hash] = now;
                    return true;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A mission grid must be named "Commands", ignoring case, and must sit somewhere inside
        /// the flight planner view. Other grids with the same name elsewhere in the UI are
        /// rejected.
        /// </summary>
        private static bool IsMissionCommandsGrid(DataGridView grid)
        {
            if (grid == null) return false;
            if (!string.Equals(grid.Name, "Commands", StringComparison.OrdinalIgnoreCase)) return false;
            return IsInsideFlightPlanner(grid);
        }

        private static bool IsInsideFlightPlanner(Control control)
        {
            return FindFlightPlannerOwner(control) != null;
        }

        /// <summary>
        /// Walks up from the control itself through its Parent chain and returns the first control
        /// whose runtime type's full name ends in ".FlightPlanner". Matching on the type name means
        /// no compile-time reference to the host's view type is needed. Returns null when no
        /// ancestor matches or the walk throws.
        /// </summary>
        private static Control FindFlightPlannerOwner(Control control)
        {
            try
            {
                for (Control current = control; current != null; current = current.Parent)
                {
                    Type type = current.GetType();
                    string name = type != null ? type.FullName : string.Empty;
                    if (string.Equals(name, "MissionPlanner.GCSViews.FlightPlanner", StringComparison.Ordinal) ||
                        (name != null && name.EndsWith(".FlightPlanner", StringComparison.Ordinal)))
                    {
                        return current;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Reports the planner owner's type name when one is found, otherwise the control's own
        /// type name. It returns an empty string for a null control.
        /// </summary>
        private static string SafeOwnerType(Control control)
        {
            try
            {
                Control owner = FindFlightPlannerOwner(control);
                return owner != null ? owner.GetType().FullName : control != null ? control.GetType().FullName : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Looks up a descendant by name and returns its Text through SafeShort with a limit of
        /// 2048. A missing control or an exception gives an empty string.
        /// </summary>
        private static string SafeNamedControlText(Control owner, string name)
        {
            try
            {
                Control found = FindControlByName(owner, name);
                return found != null ? SafeShort(found.Text ?? string.Empty, 2048) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that checks root before its children, comparing names
        /// without regard to case. The first match wins, so if several controls share a name the
        /// one found earliest in this order is returned. An exception at any level makes that level
        /// report no match.
        /// </summary>
        private static Control FindControlByName(Control root, string name)
        {
            if (root == null || string.IsNullOrWhiteSpace(name))
                return null;
            try
            {
                if (string.Equals(root.Name, name, StringComparison.OrdinalIgnoreCase))
                    return root;
                foreach (Control child in root.Controls)
                {
                    Control found = FindControlByName(child, name);
                    if (found != null)
                        return found;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the registered mission grids that are still alive and pruned dead entries along
        /// the way. The registry holds weak references, so collected or disposed grids are removed
        /// under the registry lock. The loop runs backwards so that RemoveAt does not shift entries
        /// that have not yet been visited. As a result, the list comes back in reverse registry
        /// order.
        /// </summary>
        private static List<DataGridView> GetLiveMissionGridsNoThrow()
        {
            List<DataGridView> list = new List<DataGridView>();
            try
            {
                lock (MissionGridRegistryLock)
                {
                    for (int i = MissionGridRegistry.Count - 1; i >= 0; i--)
                    {
                        WeakReference wr = MissionGridRegistry[i];
                        DataGridView grid = wr != null ? wr.Target as DataGridView : null;
                        if (grid == null || grid.IsDisposed)
                        {
                            MissionGridRegistry.RemoveAt(i);
                            continue;
                        }
                        list.Add(grid);
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Maps a grid column to a canonical mission field name. The column's Name is tried first,
        /// then its HeaderText, each after token normalization, and the first one that maps wins.
        /// Both English and non-ASCII spellings are accepted. Example: Name "colA" maps to nothing,
        /// HeaderText "Latitude" normalizes to "latitude", and the result is "Lat". An out-of-range
        /// index or an unmapped column returns false with an empty canonical name.
        /// </summary>
        private static bool TryGetAuthoritativeMissionColumnNameNoThrow(DataGridView grid, int columnIndex, out string canonical)
        {
            canonical = string.Empty;
            try
            {
                if (grid == null || columnIndex < 0 || columnIndex >= grid.Columns.Count)
                    return false;
                DataGridViewColumn column = grid.Columns[columnIndex];
                if (column == null)
                    return false;
                string[] candidates = new string[] { column.Name ?? string.Empty, column.HeaderText ?? string.Empty };
                for (int i = 0; i < candidates.Length; i++)
                {
                    string token = NormalizeMissionColumnTokenNoThrow(candidates[i]);
                    if (token == "command" || token == "cmd" || token == "命令" || token == "指令")
                        canonical = "Command";
                    else if (token == "param1" || token == "p1" || token == "参数1")
                        canonical = "Param1";
                    else if (token == "param2" || token == "p2" || token == "参数2")
                        canonical = "Param2";
                    else if (token == "param3" || token == "p3" || token == "参数3")
                        canonical = "Param3";
                    else if (token == "param4" || token == "p4" || token == "参数4")
                        canonical = "Param4";
                    else if (token == "lat" || token == "latitude" || token == "纬度")
                        canonical = "Lat";
                    else if (token == "lon" || token == "lng" || token == "longitude" || token == "经度")
                        canonical = "Lon";
                    else if (token == "alt" || token == "altitude" || token == "高度")
                        canonical = "Alt";
                    else if (token == "frame" || token == "coordinateframe" || token == "坐标系")
                        canonical = "Frame";
                    if (canonical.Length > 0)
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Lowercases with the invariant culture and drops punctuation and spaces, but keeps every
        /// character above 127. This way non-ASCII header text is not lost. Example: "Param 1" and
        /// "P-1" become "param1" and "p1"; a blank input gives an empty string.
        /// </summary>
        private static string NormalizeMissionColumnTokenNoThrow(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value)) return string.Empty;
                StringBuilder sb = new StringBuilder(value.Length);
                for (int i = 0; i < value.Length; i++)
                {
                    char ch = value[i];
                    if (char.IsLetterOrDigit(ch) || ch > 127)
                        sb.Append(char.ToLowerInvariant(ch));
                }
                return sb.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The Command column is compared as trimmed upper-case text, so "waypoint " and "WAYPOINT"
        /// are equal. Every other canonical column goes through numeric normalization.
        /// </summary>
        private static string NormalizeAuthoritativeMissionValueNoThrow(string canonical, string value)
        {
            try
            {
                if (string.Equals(canonical, "Command", StringComparison.Ordinal))
                    return (value ?? string.Empty).Trim().ToUpperInvariant();
                return NormalizeCoordinateTextNoThrow(value);
            }
            catch
            {
                return value ?? string.Empty;
            }
        }

        /// <summary>
        /// Serializes the grid's Lat/Lon/Alt cells as lines of "key=N|lat=..|lng=..|alt=..". This
        /// is the same layout as the vehicle-side mission text, so the two fingerprints can be
        /// compared directly. Keys count real rows from 1, and the new-row placeholder is skipped.
        /// rowCount stays -1 when any of the three columns is missing or capture throws, which lets
        /// callers tell a failed read apart from an empty grid with 0 rows.
        /// </summary>
        private static void CaptureUiMissionCoordinatesNoThrow(DataGridView grid, out int rowCount, out string hash, out string details)
        {
            rowCount = -1;
            hash = string.Empty;
            details = string.Empty;

            try
            {
                // Columns are found by exact Name or HeaderText, ignoring case, not by the token
                // mapping above, so a header such as "Latitude" is not found here.
                int latIndex = FindGridColumnIndexNoThrow(grid, "Lat");
                int lonIndex = FindGridColumnIndexNoThrow(grid, "Lon");
                int altIndex = FindGridColumnIndexNoThrow(grid, "Alt");
                if (latIndex < 0 || lonIndex < 0 || altIndex < 0)
                    return;

                StringBuilder sb = new StringBuilder();
                int count = 0;
                for (int rowIndex = 0; rowIndex < grid.Rows.Count; rowIndex++)
                {
                    DataGridViewRow row = grid.Rows[rowIndex];
                    if (row == null || row.IsNewRow)
                        continue;
                    sb.Append("key=");
                    sb.Append((count + 1).ToString(CultureInfo.InvariantCulture));
                    sb.Append("|lat=");
                    sb.Append(NormalizeCoordinateTextNoThrow(SafeGridCellText(grid, rowIndex, latIndex)));
                    sb.Append("|lng=");
                    sb.Append(NormalizeCoordinateTextNoThrow(SafeGridCellText(grid, rowIndex, lonIndex)));
                    sb.Append("|alt=");
                    sb.Append(NormalizeCoordinateTextNoThrow(SafeGridCellText(grid, rowIndex, altIndex)));
                    sb.Append('\n');
                    count++;
                }

                rowCount = count;
                details = SafeShort(sb.ToString(), MaxStringBytes);
                hash = Fingerprint(sb.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the index of the first column whose Name or HeaderText equals the given name,
        /// ignoring case. It returns -1 for a null grid, no match or an error.
        /// </summary>
        private static int FindGridColumnIndexNoThrow(DataGridView grid, string name)
        {
            try
            {
                if (grid == null)
                    return -1;
                for (int index = 0; index < grid.Columns.Count; index++)
                {
                    DataGridViewColumn column = grid.Columns[index];
                    if (column == null)
                        continue;
                    if (string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(column.HeaderText, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return index;
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Parses with the invariant culture first and then the current culture, and re-emits the
        /// number with the round-trip "R" format, so equal values always produce equal text.
        /// Example: "47.50" gives "47.5". In a culture that uses a comma for decimals, "47,5" fails
        /// the invariant parse, because Float does not allow thousands separators, then parses as
        /// 47.5. Text that is not a number is returned trimmed.
        /// </summary>
        private static string NormalizeCoordinateTextNoThrow(string value)
        {
            try
            {
                double parsed;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
                    double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
                {
                    return parsed.ToString("R", CultureInfo.InvariantCulture);
                }
                return (value ?? string.Empty).Trim();
            }
            catch
            {
                return value ?? string.Empty;
            }
        }

        /// <summary>
        /// Reads the vehicle's cached waypoints through reflection: the static comPort member on
        /// the host's main type, then its MAV member, then MAV's wps member. Any missing link
        /// leaves every output at its -1 or empty default. Each item is read as a key/value pair
        /// when it exposes Key and Value, otherwise as the waypoint itself. Two texts are built: a
        /// full one with id, lat, lng, alt and p1 to p4, and a mission one in the UI grid's format.
        /// </summary>
        private static void CaptureMavWpsNoThrow(out int count, out string hash, out string details, out int missionRowCount, out string missionHash, out string missionDetails)
        {
            count = -1;
            hash = string.Empty;
            details = string.Empty;
            missionRowCount = -1;
            missionHash = string.Empty;
            missionDetails = string.Empty;

            try
            {
                Type mainType = Type.GetType("MissionPlanner.MainV2, MissionPlanner", false);
                if (mainType == null)
                    return;

                object comPort = GetMemberValueNoThrow(mainType, null, "comPort", true);
                object mav = GetMemberValueNoThrow(comPort != null ? comPort.GetType() : null, comPort, "MAV", false);
                object wpsObj = GetMemberValueNoThrow(mav != null ? mav.GetType() : null, mav, "wps", false);
                IEnumerable wps = wpsObj as IEnumerable;
                if (wps == null)
                    return;

                List<MavSnapshotEntry> entries = new List<MavSnapshotEntry>();
                foreach (object item in wps)
                {
                    object keyObj = GetMemberValueNoThrow(item != null ? item.GetType() : null, item, "Key", false);
                    object valueObj = GetMemberValueNoThrow(item != null ? item.GetType() : null, item, "Value", false);
                    if (valueObj == null)
                        valueObj = item;

                    long key;
                    // An unparsable or missing key falls back to the entry's position in the list,
                    // so every entry still gets a sortable key.
                    if (!long.TryParse(Convert.ToString(keyObj, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
                        key = entries.Count;

                    StringBuilder full = new StringBuilder();
                    full.Append("key=");
                    full.Append(key.ToString(CultureInfo.InvariantCulture));
                    AppendReflectedValue(full, valueObj, "id");
                    AppendReflectedValue(full, valueObj, "lat");
                    AppendReflectedValue(full, valueObj, "lng");
                    AppendReflectedValue(full, valueObj, "alt");
                    AppendReflectedValue(full, valueObj, "p1");
                    AppendReflectedValue(full, valueObj, "p2");
                    AppendReflectedValue(full, valueObj, "p3");
                    AppendReflectedValue(full, valueObj, "p4");

                    StringBuilder mission = new StringBuilder();
                    mission.Append("key=");
                    mission.Append(key.ToString(CultureInfo.InvariantCulture));
                    mission.Append("|lat=");
                    mission.Append(NormalizeCoordinateTextNoThrow(Convert.ToString(GetMemberValueNoThrow(valueObj != null ? valueObj.GetType() : null, valueObj, "lat", false), CultureInfo.InvariantCulture)));
                    mission.Append("|lng=");
                    mission.Append(NormalizeCoordinateTextNoThrow(Convert.ToString(GetMemberValueNoThrow(valueObj != null ? valueObj.GetType() : null, valueObj, "lng", false), CultureInfo.InvariantCulture)));
                    mission.Append("|alt=");
                    mission.Append(NormalizeCoordinateTextNoThrow(Convert.ToString(GetMemberValueNoThrow(valueObj != null ? valueObj.GetType() : null, valueObj, "alt", false), CultureInfo.InvariantCulture)));

                    entries.Add(new MavSnapshotEntry { Key = key, Full = full.ToString(), Mission = mission.ToString() });
                    // Enumeration stops at 2048 entries, which bounds the text size for very large
                    // collections.
                    if (entries.Count >= 2048)
                        break;
                }

                // Sorting by key makes the output independent of the collection's enumeration
                // order, so the same waypoints always hash the same.
                entries.Sort(delegate(MavSnapshotEntry left, MavSnapshotEntry right)
                {
                    return left.Key.CompareTo(right.Key);
                });

                StringBuilder fullBuilder = new StringBuilder();
                StringBuilder missionBuilder = new StringBuilder();
                int missionCount = 0;
                for (int index = 0; index < entries.Count; index++)
                {
                    MavSnapshotEntry entry = entries[index];
                    fullBuilder.Append(entry.Full);
                    fullBuilder.Append('\n');
                    // Key 0 stays in the full snapshot but is left out of the mission text.
                    // Mission keys then start at 1, like the UI grid's row numbering. Example:
                    // keys 0, 1 and 2 give count=3 and missionRowCount=2.
                    if (entry.Key != 0)
                    {
                        missionCount++;
                        missionBuilder.Append(entry.Mission);
                        missionBuilder.Append('\n');
                    }
                }

                count = entries.Count;
                details = SafeShort(fullBuilder.ToString(), MaxStringBytes);
                hash = Fingerprint(fullBuilder.ToString());
                missionRowCount = missionCount;
                missionDetails = SafeShort(missionBuilder.ToString(), MaxStringBytes);
                missionHash = Fingerprint(missionBuilder.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up a property first and then a field, public or not, matching the name without
        /// regard to case and using static or instance binding as requested. It returns null when
        /// the type is null, neither member exists or reading it throws.
        /// </summary>
        private static object GetMemberValueNoThrow(Type type, object instance, string name, bool isStatic)
        {
            try
            {
                if (type == null)
                    return null;
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance) | BindingFlags.IgnoreCase;
                PropertyInfo property = type.GetProperty(name, flags);
                if (property != null)
                    return property.GetValue(instance, null);
                FieldInfo field = type.GetField(name, flags);
                if (field != null)
                    return field.GetValue(instance);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Appends "|name=value" using invariant formatting. A missing member reads as null, which
        /// Convert.ToString renders as an empty string, so the key still appears as "|name=" and
        /// every line keeps the same layout.
        /// </summary>
        private static void AppendReflectedValue(StringBuilder builder, object instance, string name)
        {
            try
            {
                object value = GetMemberValueNoThrow(instance != null ? instance.GetType() : null, instance, name, false);
                builder.Append('|');
                builder.Append(name);
                builder.Append('=');
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }
    }
}
