/*
 * Lets undo and redo work on a Windows Forms waypoint grid. It snapshots a row into a WaypointRow,
 * finds or removes the row that matches a snapshot, and writes a snapshot back either through the
 * grid's bound list or by inserting a raw grid row. The snapshot, match and write paths find
 * columns by case-insensitive name or header aliases on each call, while __FastCache keeps
 * per-grid column indexes and reflected planner methods. After an edit, CommitAndRefresh commits
 * pending cell edits and then calls the planner's own list, mission, UI and overlay methods, which
 * are looked up by reflection from MainV2.instance.FlightPlanner. Overlay redraws pass through
 * several separate throttles: a UI-thread pump, an idle timer that waits out map interaction, a
 * timer gate and a stopwatch cooldown. Most reflective steps swallow exceptions, so a member that
 * cannot be found or called just skips that step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using MissionPlanner;

namespace MissionPlanner.WaypointUndo
{
    /// <summary>
    /// Wraps one grid for undo and redo. Row edits go through WriteRow and the Rows collection, and
    /// every public mutator ends in CommitAndRefresh so the planner recomputes.
    /// </summary>
    internal sealed class MissionGridAdapter
    {
        /// <summary>
        /// The grid that all row operations read and write. It is readonly and checked for null in
        /// the constructor, so it stays the same grid for the adapter's lifetime.
        /// </summary>
        public readonly DataGridView Grid;
        public readonly Control Root;

        /// <summary>
        /// Both arguments are required: a null root or grid throws ArgumentNullException before any
        /// field is set.
        /// </summary>
        public MissionGridAdapter(Control root, DataGridView grid)
        {
            Root = root ?? throw new ArgumentNullException(nameof(root));
            Grid = grid ?? throw new ArgumentNullException(nameof(grid));
        }

        /// <summary>
        /// Counts every grid row, including the new-row placeholder when the grid shows one.
        /// ExistsRowLike's Matches filters that placeholder out by checking IsNewRow.
        /// </summary>
        public int RowCount => Grid?.Rows?.Count ?? 0;

        /// <summary>
        /// Deadline until which add-placement mode counts as active even when the planner's own
        /// flags are clear. TouchStickyAddMode moves it 600 ms ahead, and IsStickyAddMode compares
        /// it with the current UTC time. MinValue means not sticky.
        /// </summary>
        private DateTime _stickyAddModeUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Set while CoalescedOverlay has a deferred overlay timer queued, so further requests
        /// during the cooldown do not queue a second timer. Being static, it is shared by every
        /// adapter instance, as are _overlayLock and _overlaySw.
        /// </summary>
        private static bool _overlayPending = false;

        /// <summary>
        /// Stamps the last user activity time. RequestOverlayIdle defers overlays while this is
        /// newer than its idle window, and CommitAndRefresh uses a fixed 250 ms window for its
        /// add-mode shortcut.
        /// </summary>
        private void MarkUserActivity()
        {
            try { _lastUserActivityUtc = DateTime.UtcNow; } catch { }
        }

        /// <summary>
        /// Reads one row into a WaypointRow of invariant-culture strings. A column that cannot be
        /// found gives a null field, while a found cell holding null gives an empty string, because
        /// Convert.ToString turns a null object into "". A negative index, or an index at or past
        /// the row count, throws ArgumentOutOfRangeException.
        /// </summary>
        public WaypointRow SnapshotRow(int rowIndex)
        {
            var g = Grid;
            if (rowIndex < 0 || g == null) throw new ArgumentOutOfRangeException(nameof(rowIndex));

            // If reading the row count throws, rc stays 0, so every index is then rejected by the
            // range check below.
            int rc = 0; try { rc = g.Rows.Count; } catch { }
            if (rowIndex >= rc) throw new ArgumentOutOfRangeException(nameof(rowIndex));

            // 多别名列映射
            int latCol = -1, lngCol = -1, altCol = -1;
            int cmdCol = -1, frameCol = -1;
            int p1Col = -1, p2Col = -1, p3Col = -1, p4Col = -1;

            // —— 版本差异兜底列（可选）：角度/距离/斜率/方向角（或 heading）——
            int angleCol    = -1;
            int distCol     = -1;
            int slopeCol    = -1;
            int bearCol     = -1; // 方向角（或 heading）

            // Cell captures colCount by reference. It sees the value assigned after the column
            // count is read below, so Cell must not be called before that assignment.
            int colCount = 0;
            // Returns null for the -1 marker of a column that was not found, so optional columns
            // simply yield null instead of throwing.
            string Cell(int col)
            {
                if (col < 0 || col >= colCount) return null;
                object v = null;
                try { v = g.Rows[rowIndex].Cells[col]?.Value; } catch { }
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            }

            try { colCount = g.Columns.Count; } catch { colCount = 0; }

            var ci = CultureInfo.InvariantCulture;
            // Each column is given to at most one field: the first alias test that hits takes it,
            // and continue skips the rest. Each field keeps only the first matching column. For
            // example, a column named "coord" becomes the frame column unless a frame column was
            // already found.
            for (int c = 0; c < colCount; c++)
            {
                var col = g.Columns[c];
                if (col == null) continue;

                string name   = ((col.Name ?? "").Trim());
                string header = ((col.HeaderText ?? "").Trim());
                string nl = name.Length   > 0 ? name.ToLowerInvariant()   : "";
                string hl = header.Length > 0 ? header.ToLowerInvariant() : "";

                // Matches by exact equality of the lower-cased, trimmed name or header, not by
                // substring, so a column called "lat2" is not taken as latitude.
                Func<string, bool> hit = key => (nl == key) || (hl == key);

                if (latCol < 0 && (hit("lat") || hit("latitude"))) { latCol = c; continue; }
                if (lngCol < 0 && (hit("lng") || hit("lon") || hit("longitude"))) { lngCol = c; continue; }
                if (altCol < 0 && (hit("alt") || hit("altitude"))) { altCol = c; continue; }
                if (cmdCol < 0 && (hit("command") || hit("cmd"))) { cmdCol = c; continue; }

                if (frameCol < 0 && (hit("frame") || hit("coord"))) { frameCol = c; continue; }

                // The single-letter names "a" to "d" are accepted as aliases of the four parameter
                // slots, in that order, alongside "param1".."param4" and "p1".."p4".
                if (p1Col < 0 && (hit("param1") || hit("p1") || hit("a"))) { p1Col = c; continue; }
                if (p2Col < 0 && (hit("param2") || hit("p2") || hit("b"))) { p2Col = c; continue; }
                if (p3Col < 0 && (hit("param3") || hit("p3") || hit("c"))) { p3Col = c; continue; }
                if (p4Col < 0 && (hit("param4") || hit("p4") || hit("d"))) { p4Col = c; continue; }

                // The localized header literals are compared against the lower-cased header.
                // Lower-casing leaves these characters unchanged, so they match exactly as
                // written.
                if (angleCol < 0   && (hit("angle")    || hl == "角度"))   { angleCol = c; continue; }
                if (distCol < 0    && (hit("distance") || hit("dist") || hl == "距离"))   { distCol  = c; continue; }
                if (slopeCol < 0   && (hit("slope")    || hl == "坡度"))   { slopeCol = c; continue; }

                if (bearCol < 0    && (hit("bearing")  || hit("heading") || hl == "方向角")) { bearCol = c; continue; }
            }

            // Frame starts as null and is filled in below from the raw cell value. Index records
            // where the row was taken from, which ExistsRowLike and InsertRowAt use as the
            // preferred position.
            var snap = new WaypointRow
            {
                Index   = rowIndex,
                Command = Cell(cmdCol),
                Lat     = Cell(latCol),
                Lon     = Cell(lngCol),
                Alt     = Cell(altCol),
                Param1  = Cell(p1Col),
                Param2  = Cell(p2Col),
                Param3  = Cell(p3Col),
                Param4  = Cell(p4Col),
                Frame   = null
            };

            // The frame is read from the raw cell value so that numeric and enum cells keep their
            // number. An int becomes its decimal text. An enum becomes its underlying number as
            // text; for example, an enum value whose number is 3 gives "3". Any other value is
            // parsed as an integer and otherwise passed through NormalizeFrameText.
            if (frameCol >= 0)
            {
                object v = null;
                try { v = g.Rows[rowIndex].Cells[frameCol]?.Value; } catch { }
                if (v != null)
                {
                    try {
                        // The numeric text is not mapped to a name here. WriteRow runs it through
                        // NormalizeFrameText later, where "3" becomes "Relative".
                        if (v is int iv) { snap.Frame = iv.ToString(ci); }
                        else if (v.GetType().IsEnum) { snap.Frame = Convert.ToInt32(v, ci).ToString(ci); }
                        else
                        {
                            string s = Convert.ToString(v, ci);
                            if (int.TryParse(s, NumberStyles.Any, ci, out int num)) snap.Frame = num.ToString(ci);
                            else snap.Frame = NormalizeFrameText(s);
                        }
                    } catch {
                        // If the numeric conversion throws, the value's text form is normalized
                        // instead, so a frame is still recorded.
                        snap.Frame = NormalizeFrameText(Convert.ToString(v, ci));
                    }
                }
                else
                {
                    // The raw value was null, so Cell returns "", and NormalizeFrameText turns
                    // that blank text into a null frame.
                    var s = Cell(frameCol);
                    snap.Frame = NormalizeFrameText(s);
                }
            }
            else
            {
                // With no frame or coord column, NormalizeFrameText(null) returns null, so the
                // snapshot carries no frame.
                snap.Frame = NormalizeFrameText(null);
            }

            // Optional angle, distance, slope and bearing or heading columns are read as fallbacks
            // for grids that lack param columns.
            string angStr    = Cell(angleCol);
            string distStr   = Cell(distCol);
            string slopeStr  = Cell(slopeCol);
            string bearStr   = Cell(bearCol);

            // A parameter slot that is empty takes the matching fallback column. For example, with
            // no param1 column but an angle cell holding "45", Param1 becomes "45". WriteRow
            // mirrors this by writing Param1 back into the angle column.
            if (string.IsNullOrWhiteSpace(snap.Param1) && !string.IsNullOrWhiteSpace(angStr))   snap.Param1 = angStr;
            if (string.IsNullOrWhiteSpace(snap.Param2) && !string.IsNullOrWhiteSpace(distStr))  snap.Param2 = distStr;
            if (string.IsNullOrWhiteSpace(snap.Param3) && !string.IsNullOrWhiteSpace(slopeStr)) snap.Param3 = slopeStr;
            if (string.IsNullOrWhiteSpace(snap.Param4) && !string.IsNullOrWhiteSpace(bearStr))  snap.Param4 = bearStr;

            return snap;
        }

        /// <summary>
        /// Looks for a grid row whose coordinates, altitude and command equal the snapshot's.
        /// Numbers are compared within the given tolerances, or exactly when a tolerance is 0. Rows
        /// near the snapshot's original index are searched first, then the whole grid. It returns
        /// false with foundIndex -1 when nothing matches or when an exception stops the search.
        /// </summary>
        public bool ExistsRowLike(WaypointRow snap, out int foundIndex, double tolLatLng = 0.0, double tolAlt = 0.0)
        {
            // Accepts both ASCII and full-width commas as decimal separators, so "47,5" parses as
            // 47.5. Blank or unparsable text gives NaN. NaN never compares equal and never falls
            // within a tolerance, so a NaN snapshot value matches no row.
            double ParseInv(string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return double.NaN;
                s = s.Replace("，", ".").Replace(",", ".").Trim();
                return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
            }

            foundIndex = -1;
            var g = Grid;
            // The count includes the new-row placeholder, which Matches rejects through IsNewRow.
            int rows = RowCount;
            if (g == null || rows <= 0) return false;

            int colCount = 0; try { colCount = g.Columns.Count; } catch { }

            int idxLat = -1, idxLng = -1, idxAlt = -1, idxCmd = -1;
            for (int c = 0; c < colCount; c++)
            {
                var col = g.Columns[c];
                if (col == null) continue;

                string name   = ((col.Name ?? "").Trim());
                string header = ((col.HeaderText ?? "").Trim());
                string nl = name.Length   > 0 ? name.ToLowerInvariant()   : "";
                string hl = header.Length > 0 ? header.ToLowerInvariant() : "";

                Func<string, bool> h = key => (nl == key) || (hl == key);

                if (idxLat < 0 && (h("lat") || h("latitude"))) { idxLat = c; continue; }
                if (idxLng < 0 && (h("lng") || h("lon") || h("longitude"))) { idxLng = c; continue; }
                if (idxAlt < 0 && (h("alt") || h("altitude"))) { idxAlt = c; continue; }
                if (idxCmd < 0 && (h("command") || h("cmd"))) { idxCmd = c; continue; }
            }

            // 仅把“可获得的”纳入必须匹配；快照为空则视为不参与
            bool needLat = idxLat >= 0 && !string.IsNullOrWhiteSpace(snap.Lat);
            // Latitude and longitude only take part when their column exists and the snapshot
            // value is not blank. Altitude and command need only the column here, and Matches
            // checks their snapshot values for blankness itself.
            bool needLng = idxLng >= 0 && !string.IsNullOrWhiteSpace(snap.Lon);
            bool needAlt = idxAlt >= 0;
            bool needCmd = idxCmd >= 0;

            double sLat = ParseInv(snap.Lat);
            double sLng = ParseInv(snap.Lon);
            double sAlt = ParseInv(snap.Alt);
            // The command is compared as trimmed text, ignoring case. Unlike the coordinates, it
            // is never parsed as a number.
            string sCmd = (snap.Command ?? "").Trim();

            // Returns "" for any row or column outside the grid, including the -1 marker of a
            // missing column, so the parse yields NaN and that field fails to match.
            string CellStr(int r, int c)
            {
                if (r < 0 || r >= rows || c < 0 || c >= colCount) return "";
                object o = null;
                try { o = g.Rows[r].Cells[c]?.Value; } catch { }
                return Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
            }

            // A row matches only when every field that takes part agrees. A field that does not
            // take part counts as matched, so a snapshot with only a command matches the first row
            // with that command.
            bool Matches(int r)
            {
                if (r < 0 || r >= rows) return false;

                DataGridViewRow row = null;
                try { row = g.Rows[r]; } catch { }
                if (row == null || row.IsNewRow) return false;

                bool okLat = true, okLng = true, okAlt = true, okCmd = true;

                if (needLat)
                {
                    double v = ParseInv(CellStr(r, idxLat));
                    // With a tolerance, a cell latitude of 47.00005 matches a snapshot of 47.0
                    // when tolLatLng is 0.0001, because the difference of 0.00005 is within it.
                    // With tolerance 0, the parsed doubles must be exactly equal.
                    okLat = tolLatLng > 0 ? Math.Abs(v - sLat) <= tolLatLng : v == sLat;
                }
                if (needLng)
                {
                    double v = ParseInv(CellStr(r, idxLng));
                    okLng = tolLatLng > 0 ? Math.Abs(v - sLng) <= tolLatLng : v == sLng;
                }
                if (needAlt && !string.IsNullOrWhiteSpace(snap.Alt))
                {
                    double v = ParseInv(CellStr(r, idxAlt));
                    okAlt = tolAlt > 0 ? Math.Abs(v - sAlt) <= tolAlt : v == sAlt;
                }
                if (needCmd && !string.IsNullOrWhiteSpace(snap.Command))
                {
                    string v = (CellStr(r, idxCmd) ?? "").Trim();
                    // OrdinalIgnoreCase means "waypoint" and "WAYPOINT" match, but text that only
                    // differs after culture-specific case folding does not.
                    okCmd = string.Equals(v, sCmd, StringComparison.OrdinalIgnoreCase);
                }

                return (okLat && okLng && okAlt && okCmd);
            }

            // 局部优先扫描
            try
            {
                // A local window of 25 rows on each side is searched before the full scan. For
                // example, with Index 100 and 300 rows, rows 100 down to 75 are tried, then 101 to
                // 125, then 0 to 299. The nearest row at or above the original index wins first,
                // so moved duplicates resolve to the closest copy.
                if (snap.Index >= 0 && snap.Index < rows)
                {
                    int r0 = Math.Max(0, snap.Index - 25);
                    int r1 = Math.Min(rows - 1, snap.Index + 25);
                    for (int r = snap.Index; r >= r0; r--) if (Matches(r)) { foundIndex = r; return true; }
                    for (int r = snap.Index + 1; r <= r1; r++) if (Matches(r)) { foundIndex = r; return true; }
                }

                for (int r = 0; r < rows; r++)
                    if (Matches(r)) { foundIndex = r; return true; }
            }
            catch { }

            // Reached both when nothing matched and when an exception was swallowed, so a failing
            // grid reports no match rather than throwing.
            foundIndex = -1;
            return false;
        }

        /// <summary>
        /// Queues the interaction reset on the grid's UI thread and returns at once. The planner is
        /// fetched when the queued call runs, not when this method is called. Drag, select and
        /// index state is cleared while add mode is kept, then the map drag button is set to suit
        /// the current mode. If the grid has no handle yet, BeginInvoke throws and the request is
        /// dropped silently.
        /// </summary>
        public void ResetFPInteractionStateDeferred()
        {
            if (Grid == null) return;
            try
            {
                Grid.BeginInvoke((Action)(() =>
                {
                    object fp = null; try { fp = MainV2.instance?.FlightPlanner; } catch { }
                    if (fp == null) return;
                    ResetFlightPlannerInteractionState(fp, preserveAddMode: true);
                    try
                    {
                        bool addMode = (IsAddPlacementMode(fp) || IsStickyAddMode());
                        EnsureMapDragState(fp, addMode);
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Removes the row that still holds the snapshot's content, using exact matching because
        /// the tolerances default to 0. It falls back to the snapshot's index when no match is
        /// found. For example, if a row was inserted above, a snapshot taken at index 5 is found
        /// and removed at 6. CommitAndRefresh runs afterwards even when no row was removed, unless
        /// a call throws first.
        /// </summary>
        public void RemoveRowLikeOrAt(WaypointRow snap)
        {
            try
            {
                if (ExistsRowLike(snap, out int foundIndex) && foundIndex >= 0 && foundIndex < RowCount)
                    Grid.Rows.RemoveAt(foundIndex);
                else if (snap.Index >= 0 && snap.Index < RowCount)
                    Grid.Rows.RemoveAt(snap.Index);

                CommitAndRefresh();
            }
            catch { }
        }

        /// <summary>
        /// Turns frame text into a canonical name. Brackets are stripped, and only the text after
        /// the first comma is kept. "0", "absolute" and "global" become "Absolute"; "3", "relative"
        /// and "rel" become "Relative"; "10", "terrain" and "terr" become "Terrain". For example,
        /// "(3, Relative)" becomes "3, Relative", then "Relative". Blank input returns null, and
        /// any other text comes back trimmed but otherwise unchanged.
        /// </summary>
        private static string NormalizeFrameText(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            string s = raw.Trim();
            s = s.Trim('[', ']', '(', ')');
            int c = s.IndexOf(',');
            if (c >= 0) s = s.Substring(c + 1);
            s = s.Trim();

            string l = s.ToLowerInvariant();
            if (l == "0" || l == "absolute" || l == "global") return "Absolute";
            if (l == "3" || l == "relative" || l == "rel") return "Relative";
            if (l == "10" || l == "terrain" || l == "terr") return "Terrain";

            return s;
        }

        /// <summary>
        /// Converts a canonical frame name or number into a value of the target member type.
        /// "Absolute", "Relative" and "Terrain" map back to 0, 3 and 10, and other text must parse
        /// as an integer. Text that is neither is accepted only by a string target. It returns
        /// false for blank input or when the conversion throws.
        /// </summary>
        private static bool ConvertFrameForType(Type targetType, string frameCanon, out object conv)
        {
            conv = null;
            if (string.IsNullOrWhiteSpace(frameCanon)) return false;

            int frame;
            var lower = frameCanon.ToLowerInvariant();
            if (lower == "absolute") frame = 0;
            else if (lower == "relative") frame = 3;
            else if (lower == "terrain") frame = 10;
            else if (!int.TryParse(frameCanon, NumberStyles.Any, CultureInfo.InvariantCulture, out frame))
            {
                // Unknown frame text such as "Mission" can still be stored in a string member
                // as-is. Any other target type rejects it.
                if (targetType == typeof(string)) { conv = frameCanon; return true; }
                return false;
            }

            // Nullable targets are unwrapped, so an int? member receives a plain boxed int.
            var ut = Nullable.GetUnderlyingType(targetType) ?? targetType;

            try
            {
                // An enum target gets Enum.ToObject of the number even when the enum has no named
                // member with that value. For example, "Terrain" gives the enum value 10.
                if (ut == typeof(int)) { conv = frame; return true; }
                if (ut.IsEnum) { conv = Enum.ToObject(ut, frame); return true; }
                if (ut == typeof(string)) { conv = frameCanon; return true; }
                conv = Convert.ChangeType(frame, ut); return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the frame into the first of the given members that accepts it. For each alias,
        /// the public property is tried first (names compared ignoring case), then the public
        /// field. The loop ends at the first successful write.
        /// </summary>
        private static void TrySetFrameMember(Type t, object obj, string[] names, string frameCanon)
        {
            foreach (var n in names)
            {
                var pi = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pi != null && pi.CanWrite)
                {
                    if (ConvertFrameForType(Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType, frameCanon, out var conv))
                    {
                        // break only follows a successful SetValue. If the setter throws, the same
                        // alias is then tried as a field.
                        try { pi.SetValue(obj, conv, null); break; } catch { }
                    }
                }
                var fi = t.GetField(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (fi != null && ConvertFrameForType(fi.FieldType, frameCanon, out var conf))
                {
                    // A field write that throws moves on to the next alias instead of ending the
                    // loop.
                    try { fi.SetValue(obj, conf); } catch { continue; }
                    break;
                }
            }
        }

        /// <summary>
        /// If AddMilliseconds throws, the deadline is set to now, which IsStickyAddMode already
        /// treats as expired.
        /// </summary>
        private void TouchStickyAddMode()
        {
            try { _stickyAddModeUntilUtc = DateTime.UtcNow.AddMilliseconds(600); }
            catch { _stickyAddModeUntilUtc = DateTime.UtcNow; }
        }

        /// <summary>
        /// Strictly in the future means sticky. A deadline equal to now counts as expired.
        /// </summary>
        private bool IsStickyAddMode()
        {
            return _stickyAddModeUntilUtc > DateTime.UtcNow;
        }

        /// <summary>
        /// Finds the combo box item that represents a canonical frame. Each item is tested in
        /// order: trimmed text equal to the name, then text containing the name, then, for the
        /// three known names, an int or enum item with the matching number. It returns null for an
        /// empty list, a blank frame or no match.
        /// </summary>
        private static object MatchFrameComboItem(DataGridViewComboBoxColumn cb, string frameCanon)
        {
            if (cb == null || cb.Items == null || cb.Items.Count == 0) return null;
            if (string.IsNullOrWhiteSpace(frameCanon)) return null;

            string wantLower = frameCanon.ToLowerInvariant();
            // Only the three canonical names have a number to compare against. Any other frame
            // uses int.MinValue so the numeric test is skipped.
            int wantNum =
                (wantLower == "absolute") ? 0 :
                (wantLower == "relative") ? 3 :
                (wantLower == "terrain")  ? 10 : int.MinValue;

            foreach (var itm in cb.Items)
            {
                if (itm == null) continue;
                string s = Convert.ToString(itm, CultureInfo.InvariantCulture) ?? "";
                if (string.Equals(s.Trim(), frameCanon, StringComparison.OrdinalIgnoreCase)) return itm;
                // The substring test lets an item such as "Relative Alt" match "Relative". Since
                // the first hit is returned, item order decides ties.
                if (s.IndexOf(frameCanon, StringComparison.OrdinalIgnoreCase) >= 0) return itm;

                try
                {
                    if (wantNum != int.MinValue)
                    {
                        if (itm is int ii && ii == wantNum) return itm;
                        if (itm.GetType().IsEnum && Convert.ToInt32(itm) == wantNum) return itm;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Asks for a recompute around one row. Indexes outside the grid are ignored. Calls from
        /// other threads are re-posted to the UI thread, and the work goes to __NudgeScheduler,
        /// which merges bursts of requests into one update every 20 ms.
        /// </summary>
        public void NudgeRecomputeRow(int rowIndex)
        {
            var g = Grid;
            if (g == null) return;

            int rc = 0; try { rc = g.Rows.Count; } catch { }
            if (rowIndex < 0 || rowIndex >= rc) return;

            if (g.InvokeRequired)
            {
                // The re-posted call runs on the UI thread, where InvokeRequired is false, and
                // checks the index again against the row count at that time.
                try { g.BeginInvoke((Action<int>)NudgeRecomputeRow, rowIndex); } catch { }
                return;
            }

            __NudgeScheduler.Schedule(g, rowIndex);
        }

        /// <summary>
        /// Gate for the overlay pump. Scheduled means a pump is queued with BeginInvoke, Running
        /// means a pump is executing, and Dirty means a request arrived that no pump pass has
        /// served yet.
        /// </summary>
        private volatile bool _ovCoalesceScheduled = false;
        private volatile bool _ovCoalesceRunning = false;
        private volatile bool _ovCoalesceDirty = false;

        /// <summary>
        /// Time budget for one pump pass on the UI thread. Once it is used up, the pump re-posts
        /// itself instead of blocking. CommitAndRefresh also passes it to MemGeom.MemoryManager.
        /// </summary>
        private const int _ovTimeBudgetMs = 12;

        /// <summary>
        /// Dirty is set before the checks, so a pump that is already running picks up this request
        /// on its next loop. At most one pump is queued at a time. The pump reads the planner again
        /// itself when it runs.
        /// </summary>
        private void RequestOverlayCoalesced(object fpHint, __FastCache.GridCache cacheHint)
        {
            _ovCoalesceDirty = true;

            if (_ovCoalesceScheduled || _ovCoalesceRunning) return;

            var g = Grid;
            if (g == null) return;

            _ovCoalesceScheduled = true;
            try
            {
                // If BeginInvoke throws, for example before the grid has a handle, Scheduled is
                // cleared so a later request can try again.
                g.BeginInvoke((Action)OverlayCoalescePump);
            }
            catch
            {
                _ovCoalesceScheduled = false;
            }
        }

        /// <summary>
        /// Runs the planner's overlay update on the UI thread for as long as requests keep
        /// arriving, within the 12 ms budget. Dirty is cleared before each call, so a request made
        /// during the call causes another pass. For example, with 8 ms calls and a request arriving
        /// during the first, the second pass ends at 16 ms, over budget, so the pump re-posts
        /// itself and yields.
        /// </summary>
        private void OverlayCoalescePump()
        {
            // A pump queued while another is still running exits at once. The running pump's loop
            // already covers its request.
            if (_ovCoalesceRunning) { _ovCoalesceScheduled = false; return; }
            _ovCoalesceRunning = true;
            _ovCoalesceScheduled = false;

            var g = Grid;
            // Environment.TickCount wraps around, but the elapsed time below is a plain int
            // subtraction, which stays correct across the wrap for short intervals.
            int t0 = Environment.TickCount;

            try
            {
                int loops = 0;
                while (_ovCoalesceDirty)
                {
                    _ovCoalesceDirty = false;
                    loops++;

                    object fp = null;
                    try { fp = MainV2.instance?.FlightPlanner; } catch { }

                    // The delegates in _csCache are reused unless the planner or grid has changed,
                    // since rebuilding them costs reflection.
                    var cs = _csCache;
                    if (cs == null || cs.FP != fp || cs.Grid != g)
                    {
                        var cache = (g != null) ? __FastCache.For(g, fp) : null;
                        cs = EnsureCallSites(cache, g, fp);
                    }

                    try
                    {
                        if (cs != null && cs.FP_UpdateMapOverlays != null)
                            cs.FP_UpdateMapOverlays();
                    }
                    catch { }

                    // Once the budget is used up, another pump is queued and this one stops.
                    // Running is cleared in the finally block, so the queued pump is not turned
                    // away.
                    if ((Environment.TickCount - t0) >= _ovTimeBudgetMs)
                    {
                        _ovCoalesceScheduled = true;
                        try { g?.BeginInvoke((Action)OverlayCoalescePump); }
                        catch { _ovCoalesceScheduled = false; }
                        break;
                    }
                }
            }
            finally
            {
                _ovCoalesceRunning = false;
            }
        }

        /// <summary>
        /// Reflection caches keyed by grid, binding source or planner instance.
        /// ConditionalWeakTable is used so the cache entries do not keep those objects alive.
        /// </summary>
        internal static class MissionPlannerNudgeCache
        {
            private static readonly ConditionalWeakTable<DataGridView, ColIndexBox> s_colIndexTable =
                new ConditionalWeakTable<DataGridView, ColIndexBox>();

            /// <summary>
            /// Pair of latitude and longitude column indexes. -1 marks a column that was not found.
            /// </summary>
            internal struct ColIndex { public readonly int LatCol, LngCol; public ColIndex(int lat, int lng) { LatCol = lat; LngCol = lng; } }

            private sealed class ColIndexBox
            {
                internal readonly ColIndex Val;
                internal ColIndexBox(ColIndex v) { Val = v; }
            }

            /// <summary>
            /// A null grid gives (-1, -1) without calling the factory. Otherwise the factory runs
            /// the first time a grid is seen. If another caller added an entry first, Add throws,
            /// the error is swallowed, and this caller's freshly built value is returned.
            /// </summary>
            internal static ColIndex GetOrCreateColIndex(DataGridView grid, Func<DataGridView, ColIndex> factory)
            {
                if (grid == null) return new ColIndex(-1, -1);

                ColIndexBox box;
                if (!s_colIndexTable.TryGetValue(grid, out box))
                {
                    box = new ColIndexBox(factory(grid));
                    try { s_colIndexTable.Add(grid, box); } catch { }
                }
                return box.Val;
            }

            /// <summary>
            /// Maps a type to a reflected method, shared by all threads through a concurrent
            /// dictionary.
            /// </summary>
            internal static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, MethodInfo> BS_OnListChanged =
                new System.Collections.Concurrent.ConcurrentDictionary<Type, MethodInfo>();

            private static readonly ConditionalWeakTable<BindingSource, Action<ListChangedEventArgs>> s_bsDelegateTable =
                new ConditionalWeakTable<BindingSource, Action<ListChangedEventArgs>>();

            /// <summary>
            /// Returns false and a null delegate when no delegate is stored or the lookup throws.
            /// </summary>
            internal static bool TryGetBSDelegate(BindingSource bs, out Action<ListChangedEventArgs> del)
            {
                try { return s_bsDelegateTable.TryGetValue(bs, out del); }
                catch { del = null; return false; }
            }

            /// <summary>
            /// Only the first delegate per binding source is kept: Add throws on a duplicate key
            /// and that error is swallowed.
            /// </summary>
            internal static void SetBSDelegate(BindingSource bs, Action<ListChangedEventArgs> del)
            {
                try { s_bsDelegateTable.Add(bs, del); }
                catch { }
            }

            /// <summary>
            /// Delegates bound to one grid for the grid's protected OnCellValueChanged,
            /// OnCellEndEdit and OnCurrentCellChanged methods. Calling them raises the grid's own
            /// events as if a user had edited a cell.
            /// </summary>
            internal sealed class DGVFuncs
            {
                internal Action<DataGridViewCellEventArgs> OnCellValueChanged;
                internal Action<DataGridViewCellEventArgs> OnCellEndEdit;
                internal Action OnCurrentCellChanged;
            }

            private static readonly ConditionalWeakTable<DataGridView, DGVFuncs> s_dgvFuncsTable =
                new ConditionalWeakTable<DataGridView, DGVFuncs>();

            /// <summary>
            /// The grid must not be null, because ConditionalWeakTable throws on a null key. The
            /// protected methods are looked up once per grid, and a slot stays null when its method
            /// is not found.
            /// </summary>
            internal static DGVFuncs GetOrCreateDGVFuncs(DataGridView grid)
            {
                DGVFuncs f;
                if (!s_dgvFuncsTable.TryGetValue(grid, out f))
                {
                    var t = typeof(DataGridView);
                    f = new DGVFuncs();

                    var m1 = t.GetMethod("OnCellValueChanged", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (m1 != null) f.OnCellValueChanged =
                        (Action<DataGridViewCellEventArgs>)m1.CreateDelegate(typeof(Action<DataGridViewCellEventArgs>), grid);

                    var m2 = t.GetMethod("OnCellEndEdit", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (m2 != null) f.OnCellEndEdit =
                        (Action<DataGridViewCellEventArgs>)m2.CreateDelegate(typeof(Action<DataGridViewCellEventArgs>), grid);

                    var m3 = t.GetMethod("OnCurrentCellChanged", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (m3 != null) f.OnCurrentCellChanged =
                        (Action)m3.CreateDelegate(typeof(Action), grid);

                    try { s_dgvFuncsTable.Add(grid, f); } catch { }
                }
                return f;
            }

            /// <summary>
            /// Delegates bound to one planner instance: the grid event handlers found by exact
            /// signature, plus lists of refresh methods in the order of the candidate names.
            /// </summary>
            internal sealed class FPFuncs
            {
                internal Action<object, DataGridViewRowsAddedEventArgs> RowsAdded;
                internal Action<object, DataGridViewCellEventArgs> CellValueChanged;
                internal Action<object, DataGridViewCellEventArgs> CellEndEdit;
                internal Action<object, EventArgs> CurrentCellChanged;

                internal readonly List<Action> DoRefreshNoArg = new List<Action>();
                internal readonly List<Action<object, EventArgs>> DoRefreshSenderArgs = new List<Action<object, EventArgs>>();
            }

            private static readonly ConditionalWeakTable<object, FPFuncs> s_fpFuncsTable =
                new ConditionalWeakTable<object, FPFuncs>();

            /// <summary>
            /// The planner must not be null. Its handlers are found by name and exact parameter
            /// types. The refresh candidates are then sorted by signature into the two lists.
            /// </summary>
            internal static FPFuncs GetOrCreateFPFuncs(object fp)
            {
                FPFuncs f;
                if (!s_fpFuncsTable.TryGetValue(fp, out f))
                {
                    f = new FPFuncs();
                    var tfp = fp.GetType();

                    var mRows = tfp.GetMethod("gridviewwaypoints_RowsAdded",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new[] { typeof(object), typeof(DataGridViewRowsAddedEventArgs) }, null);
                    if (mRows != null)
                        f.RowsAdded = (Action<object, DataGridViewRowsAddedEventArgs>)
                            mRows.CreateDelegate(typeof(Action<object, DataGridViewRowsAddedEventArgs>), fp);

                    var mCVC = tfp.GetMethod("gridviewwaypoints_CellValueChanged",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new[] { typeof(object), typeof(DataGridViewCellEventArgs) }, null);
                    if (mCVC != null)
                        f.CellValueChanged = (Action<object, DataGridViewCellEventArgs>)
                            mCVC.CreateDelegate(typeof(Action<object, DataGridViewCellEventArgs>), fp);

                    var mCEE = tfp.GetMethod("gridviewwaypoints_CellEndEdit",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new[] { typeof(object), typeof(DataGridViewCellEventArgs) }, null);
                    if (mCEE != null)
                        f.CellEndEdit = (Action<object, DataGridViewCellEventArgs>)
                            mCEE.CreateDelegate(typeof(Action<object, DataGridViewCellEventArgs>), fp);

                    var mCCC = tfp.GetMethod("gridviewwaypoints_CurrentCellChanged",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new[] { typeof(object), typeof(EventArgs) }, null);
                    if (mCCC != null)
                        f.CurrentCellChanged = (Action<object, EventArgs>)
                            mCCC.CreateDelegate(typeof(Action<object, EventArgs>), fp);

                    var candsA = new[]
                    {
                        "updateWPParams",
                        "updateWP",
                        "UpdateWaypointList",
                        "RefreshWayPointList",
                        "RefreshWaypointList",
                        "RebuildMission",
                        "RefreshMission",
                        "UpdateWaypoints",
                        "DrawWaypoints",
                        "UpdateMapOverlays",
                        "RefreshUI",
                        "Refresh"
                    };

                    for (int i = 0; i < candsA.Length; i++)
                    {
                        var m = tfp.GetMethod(candsA[i],
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (m == null) continue;

                        // A candidate with no parameters goes to DoRefreshNoArg. One taking
                        // (object, EventArgs) goes to DoRefreshSenderArgs. Any other signature is
                        // skipped, and so is a delegate that fails to bind.
                        var ps = m.GetParameters();
                        try
                        {
                            if (ps.Length == 0)
                            {
                                var del = m.CreateDelegate(typeof(Action), fp);
                                f.DoRefreshNoArg.Add((Action)del);
                            }
                            else if (ps.Length == 2 && ps[1].ParameterType == typeof(EventArgs))
                            {
                                var del = m.CreateDelegate(typeof(Action<object, EventArgs>), fp);
                                f.DoRefreshSenderArgs.Add((Action<object, EventArgs>)del);
                            }
                        }
                        catch { }
                    }

                    try { s_fpFuncsTable.Add(fp, f); } catch { }
                }
                return f;
            }
        }

        /// <summary>
        /// Classifies a planner type's fields and properties once, by name substrings, and caches
        /// the result per Type. ResetFlightPlannerInteractionState_Fast can then clear interaction
        /// flags without scanning the type again. The map control is cached per planner instance.
        /// </summary>
        private sealed class FPAccess
        {
            private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, FPAccess> _typeCache =
                new System.Collections.Concurrent.ConcurrentDictionary<Type, FPAccess>();

            public delegate void SetBoolRef(object target, FieldInfo f, bool v);
            public delegate void SetIntRef(object target, FieldInfo f, int v);

            /// <summary>
            /// Two threads can each build an FPAccess for the same type. The indexer keeps the last
            /// one, and the two are equivalent, so either is fine to use.
            /// </summary>
            public static FPAccess Get(object fp)
            {
                var t = fp.GetType();
                FPAccess a;
                if (!_typeCache.TryGetValue(t, out a))
                {
                    a = new FPAccess(t);
                    _typeCache[t] = a;
                }
                return a;
            }

            public readonly FieldInfo[]   MoveDragSelectFlags;
            public readonly FieldInfo[]   AddLikeFlags;
            public readonly FieldInfo[]   MoveDragSelectIndices;
            public readonly FieldInfo[]   AddModeFlags;
            public readonly PropertyInfo[]AddModeProps;

            /// <summary>
            /// A field that rejects the write is skipped silently. One failed field does not stop
            /// the rest of a reset loop.
            /// </summary>
            public readonly SetBoolRef SetBool = (obj, f, v) =>
            {
                try { f.SetValue(obj, v); } catch { }
            };

            public readonly SetIntRef SetInt = (obj, f, v) =>
            {
                try { f.SetValue(obj, v); } catch { }
            };

            private readonly PropertyInfo _pCanDragMap;
            private readonly PropertyInfo _pDragButton;
            private readonly MethodInfo   _mRefresh;

            /// <summary>
            /// Remembers the map control found for each planner instance. Only successful lookups
            /// are stored, so a planner without a map is searched again on each call.
            /// </summary>
            private readonly ConditionalWeakTable<object, Control> _mapCache =
                new ConditionalWeakTable<object, Control>();

            /// <summary>
            /// Sorts the planner's fields and properties by lower-cased name. A bool field whose
            /// name contains drag, move, pan, sel, editmode, editing, mousedown or hover is a move,
            /// drag or select flag. A bool containing add, place, draw, create or insert is an
            /// add-like flag, and one field can be both. An int field is an index only when its
            /// name has both a drag, move or sel part and an idx, index, num or id part. For
            /// example, "selectedIndex" qualifies and is later reset to -1.
            /// </summary>
            private FPAccess(Type tfp)
            {
                var F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                var lb1 = new List<FieldInfo>(32);
                var lb2 = new List<FieldInfo>(8);
                var li1 = new List<FieldInfo>(16);
                var lb3 = new List<FieldInfo>(8);

                var lbProps = new List<PropertyInfo>(8);

                var fs = tfp.GetFields(F);
                for (int i = 0; i < fs.Length; i++)
                {
                    var f = fs[i];
                    var n = (f.Name ?? "").ToLowerInvariant();

                    if (f.FieldType == typeof(bool))
                    {
                        bool isMoveDragSel =
                            n.Contains("drag") || n.Contains("move") || n.Contains("pan") ||
                            n.Contains("sel")  || n.Contains("select") || n.Contains("editmode") || n.Contains("editing") ||
                            n.Contains("mousedown") || n.Contains("mouseisdown") || n.Contains("hover");

                        bool isAddLike =
                            n.Contains("add") || n.Contains("placing") || n.Contains("place") ||
                            n.Contains("draw") || n.Contains("create")  || n.Contains("insert");

                        if (isMoveDragSel) lb1.Add(f);
                        if (isAddLike)     lb2.Add(f);
                        // AddLikeFlags and AddModeFlags get the same fields. The first is cleared
                        // on reset, the second is read by IsAddModeActive.
                        if (isAddLike)     lb3.Add(f);
                    }
                    else if (f.FieldType == typeof(int))
                    {
                        bool isIdx =
                            (n.Contains("drag") || n.Contains("move") || n.Contains("sel")) &&
                            (n.Contains("idx") || n.Contains("index") || n.Contains("num") || n.Contains("id"));
                        if (isIdx) li1.Add(f);
                    }
                }

                var ps = tfp.GetProperties(F);
                for (int i = 0; i < ps.Length; i++)
                {
                    var p = ps[i];
                    if (!p.CanRead) continue;
                    var n = (p.Name ?? "").ToLowerInvariant();
                    // Readable properties with add-like names are kept whatever their type.
                    // IsAddModeActive later counts only those that return true as a bool.
                    bool isAddLikeProp =
                        n.Contains("add") || n.Contains("placing") || n.Contains("place") ||
                        n.Contains("draw") || n.Contains("create")  || n.Contains("insert");
                    if (isAddLikeProp) lbProps.Add(p);
                }

                MoveDragSelectFlags    = lb1.ToArray();
                AddLikeFlags           = lb2.ToArray();
                MoveDragSelectIndices  = li1.ToArray();
                AddModeFlags           = lb3.ToArray();
                AddModeProps           = lbProps.ToArray();

                // With these slots null, the Set and Refresh helpers look the map member up on the
                // map's own type on each call.
                _pCanDragMap = null;
                _pDragButton = null;
                _mRefresh    = null;
            }

            /// <summary>
            /// True when any add-like bool field is set or any add-like property returns true. If
            /// an exception escapes a field read, the outer catch makes the answer false.
            /// </summary>
            public bool IsAddModeActive(object fp)
            {
                try
                {
                    for (int i = 0; i < AddModeFlags.Length; i++)
                        if ((bool)(AddModeFlags[i].GetValue(fp) ?? false)) return true;

                    for (int i = 0; i < AddModeProps.Length; i++)
                    {
                        var p = AddModeProps[i];
                        object v = null;
                        try { v = p.GetValue(fp, null); } catch { }
                        if (v is bool b && b) return true;
                    }
                }
                catch { }
                return false;
            }

            /// <summary>
            /// Finds the first field holding a Control whose type full name contains "map" (which
            /// includes "gmap") or whose field name contains "map". The match is cached for this
            /// planner instance.
            /// </summary>
            public System.Windows.Forms.Control TryGetMapControl(object fp)
            {
                System.Windows.Forms.Control cached;
                if (_mapCache.TryGetValue(fp, out cached)) return cached;

                var F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                try
                {
                    var list = fp.GetType().GetFields(F);
                    for (int i = 0; i < list.Length; i++)
                    {
                        object v = null;
                        try { v = list[i].GetValue(fp); } catch { }
                        var ctrl = v as System.Windows.Forms.Control;
                        if (ctrl == null) continue;

                        var tn = (v.GetType().FullName ?? "").ToLowerInvariant();
                        var fn = (list[i].Name ?? "").ToLowerInvariant();
                        if (tn.Contains("map") || tn.Contains("gmap") || fn.Contains("map"))
                        {
                            _mapCache.Add(fp, ctrl);
                            return ctrl;
                        }
                    }
                }
                catch { }
                return null;
            }

            /// <summary>
            /// Does nothing when the map has no CanDragMap property. A setter that throws is
            /// ignored.
            /// </summary>
            public void SetCanDragMap(System.Windows.Forms.Control map, bool can)
            {
                if (map == null) return;
                var F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var t = map.GetType();
                var p = _pCanDragMap ?? t.GetProperty("CanDragMap", F);
                try { if (p != null) p.SetValue(map, can, null); } catch { }
            }

            public void SetDragButton(System.Windows.Forms.Control map, System.Windows.Forms.MouseButtons btn)
            {
                if (map == null) return;
                var F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var t = map.GetType();
                var p = _pDragButton ?? t.GetProperty("DragButton", F);
                try { if (p != null) p.SetValue(map, btn, null); } catch { }
            }

            /// <summary>
            /// Calls the map's own Refresh method found by reflection, so a Refresh declared on the
            /// map's concrete type is the one used.
            /// </summary>
            public void RefreshMap(System.Windows.Forms.Control map)
            {
                if (map == null) return;
                var F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var t = map.GetType();
                var m = _mRefresh ?? t.GetMethod("Refresh", F);
                try { if (m != null) m.Invoke(map, null); } catch { }
            }
        }

        private System.Windows.Forms.Control _mapCtrl;
        /// <summary>
        /// Duration of the last idle-path overlay call in milliseconds, clamped to 0..2000. A third
        /// of it lengthens the idle windows, so slow redraws are spaced further apart.
        /// </summary>
        private int _ovLastDurationMs = 0;
        /// <summary>
        /// One-shot thread-pool timer for the idle path. It is created once and re-armed with
        /// Change afterwards.
        /// </summary>
        private System.Threading.Timer _ovTimer;
        /// <summary>
        /// Idle-path gate, always updated under _ovGateLock: 0 means idle, 1 means the timer is
        /// waiting out activity, and 2 means an overlay has been posted to the UI thread. _ovDirty
        /// records requests that arrived while the gate was not idle.
        /// </summary>
        private volatile int _ovState = 0;
        private volatile bool _ovDirty = false;
        private readonly object _ovGateLock = new object();
        /// <summary>
        /// Base idle window in milliseconds, before the row-count and duration additions in
        /// RequestOverlayIdle.
        /// </summary>
        private int _idleWindowMsBase = 250;
        private DateTime _lastUserActivityUtc = DateTime.MinValue;
        /// <summary>
        /// Set by the map event handlers. Overlays are held back until this time has passed.
        /// </summary>
        private DateTime _viewportBusyUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Set once HookMapEvents has attached to a map, so the handlers are never attached twice.
        /// </summary>
        private bool _mapHooked = false;

        /// <summary>
        /// Clears the planner's move, drag and select flags and resets its selection index fields
        /// to -1, using the lists cached in FPAccess. Add-like flags and the map drag setup are
        /// left alone while add mode is active, so a placement in progress survives. Add mode here
        /// is any add-like bool field or property that is set, which is broader than the name rules
        /// in IsAddPlacementMode.
        /// </summary>
        private void ResetFlightPlannerInteractionState_Fast(object fp, bool preserveAddMode = true)
        {
            if (fp == null) return;
            var acc = FPAccess.Get(fp);
            bool addMode = preserveAddMode && acc.IsAddModeActive(fp);

            var setB = acc.SetBool;
            var setI = acc.SetInt;

            for (int i = 0; i < acc.MoveDragSelectFlags.Length; i++)
                setB(fp, acc.MoveDragSelectFlags[i], false);

            if (!addMode)
            {
                for (int i = 0; i < acc.AddLikeFlags.Length; i++)
                    setB(fp, acc.AddLikeFlags[i], false);
            }

            for (int i = 0; i < acc.MoveDragSelectIndices.Length; i++)
                setI(fp, acc.MoveDragSelectIndices[i], -1);

            // Outside add mode, map panning is restored to left-button drag and the map is
            // refreshed.
            if (!addMode)
            {
                try
                {
                    var map = acc.TryGetMapControl(fp);
                    if (map != null)
                    {
                        acc.SetCanDragMap(map, true);
                        acc.SetDragButton(map, System.Windows.Forms.MouseButtons.Left);
                        acc.RefreshMap(map);
                    }
                }
                catch { }
            }
        }

        private bool IsViewportBusy()
        {
            return _viewportBusyUntilUtc > DateTime.UtcNow;
        }

        /// <summary>
        /// Attaches mouse and resize handlers to the first map-like control field on the planner.
        /// After the first success it never runs again for this adapter, so the map of a planner
        /// that appears later is not hooked.
        /// </summary>
        private void HookMapEvents(object fp)
        {
            if (_mapHooked || fp == null) return;
            var FB = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            try
            {
                var fields = fp.GetType().GetFields(FB);
                for (int i = 0; i < fields.Length; i++)
                {
                    object v = null;
                    try { v = fields[i].GetValue(fp); } catch { }
                    var ctrl = v as System.Windows.Forms.Control;
                    if (ctrl == null) continue;

                    var tn = (v.GetType().FullName ?? "").ToLowerInvariant();
                    var fn = (fields[i].Name ?? "").ToLowerInvariant();
                    if (tn.Contains("map") || tn.Contains("gmap") || fn.Contains("map"))
                    {
                        ctrl.MouseDown     += MapCtrl_MouseDown;
                        ctrl.MouseUp       += MapCtrl_MouseUp;
                        ctrl.MouseMove     += MapCtrl_MouseMove;
                        ctrl.MouseWheel    += MapCtrl_MouseWheel;
                        ctrl.SizeChanged   += MapCtrl_SizeChanged;
                        _mapCtrl = ctrl;
                        _mapHooked = true;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Marks the map as busy. The busy time is the event's extension plus a third of the last
        /// overlay duration (capped at 300), clamped to 120..800 ms. For example, a mouse-down
        /// (280) after a 600 ms overlay adds 200, so the map stays busy for 480 ms. The call also
        /// counts as user activity.
        /// </summary>
        private void OnViewportActivity(int extendMs)
        {
            try
            {
                int k = 0;
                k = _ovLastDurationMs / 3;
                if (k < 0) k = 0;
                if (k > 300) k = 300;
                int wait = extendMs + k;
                if (wait < 120) wait = 120;
                if (wait > 800) wait = 800;
                _viewportBusyUntilUtc = DateTime.UtcNow.AddMilliseconds(wait);
                MarkUserActivity();
            }
            catch { }
        }

        private void MapCtrl_MouseDown(object s, System.Windows.Forms.MouseEventArgs e) { OnViewportActivity(280); }
        private void MapCtrl_MouseUp(object s, System.Windows.Forms.MouseEventArgs e) { OnViewportActivity(220); }
        /// <summary>
        /// Plain hovering is ignored. Only moves with the left, right or middle button held, which
        /// are drags and pans, keep the map busy.
        /// </summary>
        private void MapCtrl_MouseMove(object s, System.Windows.Forms.MouseEventArgs e)
        {
            if ((e.Button & (System.Windows.Forms.MouseButtons.Left | System.Windows.Forms.MouseButtons.Right | System.Windows.Forms.MouseButtons.Middle)) != 0)
                OnViewportActivity(180);
        }
        private void MapCtrl_MouseWheel(object s, System.Windows.Forms.MouseEventArgs e) { OnViewportActivity(260); }
        private void MapCtrl_SizeChanged(object s, EventArgs e) { OnViewportActivity(300); }

        /// <summary>
        /// Re-arms the shared one-shot timer, or creates it on first use. If creating or changing
        /// the timer throws, the tick runs at once on the calling thread.
        /// </summary>
        private void ScheduleOverlayAfter(int delayMs)
        {
            try
            {
                if (_ovTimer != null) { _ovTimer.Change(delayMs, System.Threading.Timeout.Infinite); return; }
                _ovTimer = new System.Threading.Timer(OverlayIdleTick, null, delayMs, System.Threading.Timeout.Infinite);
            }
            catch { OverlayIdleTick(null); }
        }

        /// <summary>
        /// Runs on a thread-pool thread and sends the request back through RequestOverlayIdle,
        /// which decides again whether the user is still busy. On an exception the idle gate is
        /// reset to 0 so later requests are not blocked.
        /// </summary>
        private void OverlayIdleTick(object _)
        {
            try
            {
                var fp = MainV2.instance?.FlightPlanner;
                var cache = __FastCache.For(Grid, fp);
                RequestOverlayIdle(fp, cache);
            }
            catch
            {
                lock (_ovGateLock) { _ovState = 0; _ovDirty = false; }
            }
        }

        /// <summary>
        /// Delays the map overlay until the user has gone quiet. The idle window is 250 ms, plus 0,
        /// 80 or 160 ms for fewer than 200, fewer than 1000 or more rows, plus a third of the last
        /// overlay duration, clamped to 120..600. For example, 500 rows and a 90 ms overlay give
        /// 250 + 80 + 30 = 360 ms.
        /// </summary>
        private void RequestOverlayIdle(object fp, __FastCache.GridCache cache)
        {
            if (fp == null || cache == null) return;

            var g = Grid;
            if (g == null) return;

            HookMapEvents(fp);

            int rows = 0; try { rows = g.Rows.Count; } catch { }
            int baseIdle =
                _idleWindowMsBase +
                ((rows < 200) ? 0 : (rows < 1000 ? 80 : 160)) +
                (_ovLastDurationMs / 3);
            if (baseIdle < 120) baseIdle = 120;
            if (baseIdle > 600) baseIdle = 600;

            // Any of three conditions holds the overlay back: add-placement mode (planner flags or
            // the sticky window), user activity within the idle window, or the map being busy
            // after mouse or resize events.
            bool inAddMode = IsAddPlacementMode(fp) || IsStickyAddMode();
            bool userRecent = (DateTime.UtcNow - _lastUserActivityUtc).TotalMilliseconds < baseIdle;
            bool viewportBusy = IsViewportBusy();

            lock (_ovGateLock)
            {
                // While held back, the request is only recorded as dirty. The timer is started
                // just when the gate is idle, so repeated calls do not keep pushing the timer
                // back.
                if (inAddMode || userRecent || viewportBusy)
                {
                    _ovDirty = true;
                    if (_ovState == 0)
                    {
                        _ovState = 1;
                        ScheduleOverlayAfter(baseIdle);
                    }
                    return;
                }

                // An overlay is already posted to the UI thread, so this request just marks it to
                // run again afterwards.
                if (_ovState == 2) { _ovDirty = true; return; }
                _ovState = 2;
            }

            try
            {
                // The posted work runs on the UI thread. It fetches the planner again, times the
                // overlay call, clears interaction state and sets the map drag button. Then it
                // either frees the gate or, if requests arrived meanwhile, re-arms the timer for
                // another round.
                g.BeginInvoke((Action)(() =>
                {
                    var fp2 = MainV2.instance?.FlightPlanner;
                    var c2 = __FastCache.For(Grid, fp2);
                    DateTime t0 = DateTime.UtcNow;
                    try
                    {
                        if (fp2 != null && c2 != null && c2.FP_UpdateMapOverlays != null)
                            c2.FP_UpdateMapOverlays.Invoke(fp2, null);
                    }
                    catch { }

                    try
                    {
                        // The measured duration, clamped to 0..2000 ms, lengthens later idle
                        // windows and viewport busy times.
                        _ovLastDurationMs = (int)(DateTime.UtcNow - t0).TotalMilliseconds;
                        if (_ovLastDurationMs < 0) _ovLastDurationMs = 0;
                        if (_ovLastDurationMs > 2000) _ovLastDurationMs = 2000;
                    }
                    catch { }

                    try
                    {
                        ResetFlightPlannerInteractionState(fp2, preserveAddMode: true);
                        bool addMode = (IsAddPlacementMode(fp2) || IsStickyAddMode());
                        EnsureMapDragState(fp2, addMode);
                    }
                    catch { }

                    bool needAnother = false;
                    // The retry uses the idle window worked out when this request was made, not
                    // one worked out again.
                    int nextDelay = baseIdle;

                    lock (_ovGateLock)
                    {
                        if (_ovDirty)
                        {
                            _ovDirty = false;
                            _ovState = 1;
                            needAnother = true;
                        }
                        else
                        {
                            _ovState = 0;
                        }
                    }

                    if (needAnother)
                        ScheduleOverlayAfter(nextDelay);
                }));
            }
            catch
            {
                // If BeginInvoke throws, the gate is reset to idle and the pending request is
                // dropped.
                lock (_ovGateLock) { _ovState = 0; _ovDirty = false; }
            }
        }

        /// <summary>
        /// Calls the planner's waypoint-list, mission and UI refresh methods in that order, without
        /// the overlay. All three share one try block, so an exception in one skips the ones after
        /// it.
        /// </summary>
        private void RecomputeCore(object fp, __FastCache.GridCache cache)
        {
            if (fp == null || cache == null) return;
            try
            {
                if (cache.FP_UpdateWaypointList != null) cache.FP_UpdateWaypointList.Invoke(fp, null);
                if (cache.FP_RefreshMission     != null) cache.FP_RefreshMission.Invoke(fp, null);
                if (cache.FP_RefreshUI          != null) cache.FP_RefreshUI.Invoke(fp, null);
            }
            catch { }
        }

        /// <summary>
        /// Second overlay gate, used by RequestOverlay and OverlayTimerCallback: 0 means idle, 1
        /// means a timer is pending, and 2 means an overlay is posted or running. _overlayDirty
        /// asks for one more round.
        /// </summary>
        private readonly object _overlayGateLock = new object();
        private volatile int _overlayGateState = 0;
        private volatile bool _overlayDirty = false;
        /// <summary>
        /// Tick count taken on the timer thread just before posting. The measured duration
        /// therefore includes the time the work waited in the UI message queue.
        /// </summary>
        private long _overlayLastStartTicks = 0;
        private System.Threading.Timer _overlayTimer;
        private int _overlayLastDurationMs = 0;

        /// <summary>
        /// Schedules a throttled overlay. The delay is 30, 60 or 120 ms for fewer than 200, fewer
        /// than 1000 or more rows, plus half the last duration, clamped to 15..240. For example,
        /// 800 rows and a 100 ms overlay give 60 + 50 = 110 ms. While a round is pending or
        /// running, a new request only sets dirty and does not move the timer.
        /// </summary>
        private void RequestOverlay(object fp, __FastCache.GridCache cache)
        {
            if (fp == null || cache == null) return;

            var g = Grid;
            if (g == null) return;

            int rows = 0; try { rows = g.Rows.Count; } catch { }
            int baseMs = (rows < 200) ? 30 : (rows < 1000 ? 60 : 120);
            int dueMs = baseMs + (_overlayLastDurationMs > 0 ? (_overlayLastDurationMs / 2) : 0);
            if (dueMs < 15) dueMs = 15;
            if (dueMs > 240) dueMs = 240;

            lock (_overlayGateLock)
            {
                if (_overlayGateState == 0)
                {
                    _overlayGateState = 1;
                    ScheduleOverlayTimer(dueMs);
                }
                else if (_overlayGateState == 1)
                {
                    _overlayDirty = true;
                }
                else
                {
                    _overlayDirty = true;
                }
            }
        }

        /// <summary>
        /// Same one-shot pattern as ScheduleOverlayAfter, on its own timer. If the timer cannot be
        /// created or changed, the callback runs at once on the calling thread.
        /// </summary>
        private void ScheduleOverlayTimer(int dueMs)
        {
            try
            {
                if (_overlayTimer != null)
                {
                    _overlayTimer.Change(dueMs, System.Threading.Timeout.Infinite);
                    return;
                }
                _overlayTimer = new System.Threading.Timer(OverlayTimerCallback, null, dueMs, System.Threading.Timeout.Infinite);
            }
            catch { OverlayTimerCallback(null); }
        }

        /// <summary>
        /// Runs when the timer fires. It takes the gate into the posted state, records the planner
        /// and cache, and posts the overlay call to the UI thread. The finally block clears
        /// interaction state and records the duration, then either returns the gate to idle or
        /// re-arms the timer when requests arrived during the run.
        /// </summary>
        private void OverlayTimerCallback(object _)
        {
            object fp = null;
            __FastCache.GridCache cache = null;
            var g = Grid;

            try
            {
                lock (_overlayGateLock)
                {
                    // Returns when a round is already posted. That round's finally block sees the
                    // dirty flag and schedules the next one.
                    if (_overlayGateState == 2) return;
                    _overlayGateState = 2;
                    _overlayDirty = false;
                }

                fp = MainV2.instance?.FlightPlanner;
                cache = (g != null) ? __FastCache.For(g, fp) : null;
                _overlayLastStartTicks = DateTime.UtcNow.Ticks;

                if (g != null)
                {
                    try
                    {
                        g.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                // The planner and cache captured on the timer thread are the ones
                                // used here, even if the planner changed before the UI thread ran
                                // this.
                                if (fp != null && cache != null && cache.FP_UpdateMapOverlays != null)
                                    cache.FP_UpdateMapOverlays.Invoke(fp, null);
                            }
                            catch { }
                            finally
                            {
                                try
                                {
                                    var fpNow = MainV2.instance?.FlightPlanner;
                                    ResetFlightPlannerInteractionState(fpNow, preserveAddMode: true);
                                    bool addMode = (IsAddPlacementMode(fpNow) || IsStickyAddMode());
                                    EnsureMapDragState(fpNow, addMode);
                                }
                                catch { }

                                try
                                {
                                    _overlayLastDurationMs = (int)(new TimeSpan(DateTime.UtcNow.Ticks - _overlayLastStartTicks)).TotalMilliseconds;
                                    if (_overlayLastDurationMs < 0) _overlayLastDurationMs = 0;
                                    if (_overlayLastDurationMs > 2000) _overlayLastDurationMs = 2000;
                                }
                                catch { }

                                bool dirty;
                                lock (_overlayGateLock)
                                {
                                    if (_overlayDirty)
                                    {
                                        _overlayDirty = false;
                                        _overlayGateState = 1;
                                        dirty = true;
                                    }
                                    else
                                    {
                                        _overlayGateState = 0;
                                        dirty = false;
                                    }
                                }

                                if (dirty)
                                {
                                    // The next delay is worked out from the row count and the
                                    // duration just measured, with the same formula and clamps as
                                    // RequestOverlay.
                                    int rowsNow = 0; try { rowsNow = Grid != null ? Grid.Rows.Count : 0; } catch { }
                                    int baseMs = (rowsNow < 200) ? 30 : (rowsNow < 1000 ? 60 : 120);
                                    int dueMs = baseMs + (_overlayLastDurationMs > 0 ? (_overlayLastDurationMs / 2) : 0);
                                    if (dueMs < 15) dueMs = 15;
                                    if (dueMs > 240) dueMs = 240;
                                    ScheduleOverlayTimer(dueMs);
                                }
                            }
                        }));
                    }
                    catch
                    {
                        // If posting fails, the gate goes back to idle so the next request can
                        // start a new round.
                        lock (_overlayGateLock) { _overlayGateState = 0; _overlayDirty = false; }
                    }
                }
            }
            catch
            {
                lock (_overlayGateLock) { _overlayGateState = 0; _overlayDirty = false; }
            }
        }

        /// <summary>
        /// Forces the planner to recompute around one row. It commits any open cell edit, resets
        /// the bound items, and raises the grid and planner cell events for the previous, current
        /// and next rows, with the current row also reported as newly added. It then runs the list,
        /// mission, overlay and UI refreshes and repaints. For example, row 5 wakes rows 4, 5 and
        /// 6, and only row 5 gets RowsAdded(5, 1).
        /// </summary>
        private void NudgeRecomputeRow_Core(int rowIndex)
        {
            var grid = Grid;
            if (grid == null) return;

            // The reentry counter stays raised for the whole recompute and is lowered when the
            // scope is disposed, even if a step throws.
            using (__FastCache.ReentryScope())
            {
                var fp = MainV2.instance?.FlightPlanner;
                var cache = __FastCache.For(grid, fp);

                // Replays edit events for one row. The grid's protected handlers run first, with
                // lat and lng value changes, a lat end-edit and a current-cell change. Then the
                // planner's handlers run with the grid as sender, and the row is invalidated. Rows
                // outside the grid and the new-row placeholder are skipped.
                void WakeRow(int r, bool asAdded = false)
                {
                    if (r < 0 || r >= grid.Rows.Count) return;
                    var row = grid.Rows[r];
                    if (row == null || row.IsNewRow) return;

                    try
                    {
                        if (cache.Grid_OnCellValueChanged != null)
                        {
                            if (cache.LatCol >= 0) cache.Grid_OnCellValueChanged.Invoke(grid, new object[] { new DataGridViewCellEventArgs(cache.LatCol, r) });
                            if (cache.LngCol >= 0) cache.Grid_OnCellValueChanged.Invoke(grid, new object[] { new DataGridViewCellEventArgs(cache.LngCol, r) });
                        }
                        if (cache.Grid_OnCellEndEdit != null && cache.LatCol >= 0)
                            cache.Grid_OnCellEndEdit.Invoke(grid, new object[] { new DataGridViewCellEventArgs(cache.LatCol, r) });

                        if (cache.Grid_OnCurrentCellChanged != null)
                            cache.Grid_OnCurrentCellChanged.Invoke(grid, null);
                    }
                    catch { }

                    if (fp != null)
                    {
                        try
                        {
                            if (asAdded && cache.FP_RowsAdded != null)
                            {
                                // Reporting a one-row add lets the planner's RowsAdded handler do
                                // its per-row setup for the nudged row.
                                var ev = new DataGridViewRowsAddedEventArgs(r, 1);
                                cache.FP_RowsAdded.Invoke(fp, new object[] { grid, ev });
                            }

                            if (cache.FP_CellValueChanged != null)
                            {
                                if (cache.LatCol >= 0) cache.FP_CellValueChanged.Invoke(fp, new object[] { grid, new DataGridViewCellEventArgs(cache.LatCol, r) });
                                if (cache.LngCol >= 0) cache.FP_CellValueChanged.Invoke(fp, new object[] { grid, new DataGridViewCellEventArgs(cache.LngCol, r) });
                            }

                            if (cache.FP_CellEndEdit != null && cache.LatCol >= 0)
                                cache.FP_CellEndEdit.Invoke(fp, new object[] { grid, new DataGridViewCellEventArgs(cache.LatCol, r) });

                            if (cache.FP_CurrentCellChanged != null)
                                cache.FP_CurrentCellChanged.Invoke(fp, new object[] { grid, EventArgs.Empty });
                        }
                        catch { }
                    }

                    try { grid.InvalidateRow(r); } catch { }
                }

                object cookie;
                // SuspendPaint itself suspends layout, so layout is suspended twice here. The
                // ResumeLayout and ResumePaint at the end release both.
                __FastCache.SuspendPaint(grid, out cookie);
                try { grid.SuspendLayout(); } catch { }

                try
                {
                    // An open editor is committed before anything else, so the values replayed
                    // below are the edited ones. All of this shares one try block, so a failed
                    // commit skips the binding reset.
                    if (grid.IsCurrentCellInEditMode)
                    {
                        grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                        grid.EndEdit();
                    }
                    grid.EndEdit();

                    var bs = grid.DataSource as BindingSource;
                    if (bs != null)
                    {
                        bool prev = bs.RaiseListChangedEvents;
                        try
                        {
                            // Change notifications are turned off around EndEdit and the item
                            // resets, and the finally block restores the previous setting even
                            // when a reset throws.
                            bs.RaiseListChangedEvents = false;
                            bs.EndEdit();
                            __FastCache.SafeResetItem(bs, rowIndex);
                            // For row 0 this passes -1, which SafeResetItem turns into a full
                            // ResetBindings(false) instead of a single-item reset.
                            __FastCache.SafeResetItem(bs, rowIndex - 1);
                        }
                        finally { bs.RaiseListChangedEvents = prev; }
                    }
                }
                catch { }

                WakeRow(rowIndex - 1);
                WakeRow(rowIndex, asAdded: true);
                WakeRow(rowIndex + 1);

                if (fp != null)
                {
                    try
                    {
                        if (cache.FP_UpdateWaypointList != null) cache.FP_UpdateWaypointList.Invoke(fp, null);
                        if (cache.FP_RefreshMission     != null) cache.FP_RefreshMission.Invoke(fp, null);
                        if (cache.FP_UpdateMapOverlays  != null) cache.FP_UpdateMapOverlays.Invoke(fp, null);
                        if (cache.FP_RefreshUI          != null) cache.FP_RefreshUI.Invoke(fp, null);
                    }
                    catch { }
                }

                try { grid.Update(); } catch { }
                try { grid.ResumeLayout(false); } catch { }
                __FastCache.ResumePaint(grid, cookie);
            }
        }

        /// <summary>
        /// Merges nudge requests per grid on a Windows Forms timer that ticks every 20 ms on the UI
        /// thread. Each request overwrites the pending row, so a burst of calls within one interval
        /// processes only the last row. The timer stops on the first tick that finds nothing
        /// pending.
        /// </summary>
        private static class __NudgeScheduler
        {
            private sealed class GridState
            {
                public System.Windows.Forms.Timer Timer;
                public System.Windows.Forms.DataGridView Grid;
                public int PendingRow = -1;
                public bool HasPending;
                public int LatCol = -1;
                public int LngCol = -1;
                public System.Reflection.MethodInfo OnCellValueChanged;
                public System.Reflection.MethodInfo OnCellEndEdit;
                public bool InitedCols;
                public bool InitedOnX;
                public bool InTick;
            }

            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGridView, GridState> s_map =
                new System.Runtime.CompilerServices.ConditionalWeakTable<DataGridView, GridState>();

            private const int kIntervalMs = 20;

            /// <summary>
            /// Creates the grid's state and timer on first use. Later calls only replace the
            /// pending row and start the timer if it is stopped.
            /// </summary>
            internal static void Schedule(DataGridView grid, int rowIndex)
            {
                GridState st;
                if (!s_map.TryGetValue(grid, out st))
                {
                    st = new GridState();
                    st.Grid = grid;
                    st.Timer = new System.Windows.Forms.Timer();
                    st.Timer.Interval = kIntervalMs;
                    st.Timer.Tick += (a, b) =>
                    {
                        // InTick keeps a nested tick from entering DoWork while the previous one
                        // is still inside it.
                        if (st.InTick) return;
                        st.InTick = true;
                        try { DoWork(st); }
                        finally { st.InTick = false; }
                    };
                    // If an entry for this grid already exists, Add throws and the error is
                    // ignored. The state built here still gets the request and its timer runs.
                    try { s_map.Add(grid, st); } catch { }
                }

                st.PendingRow = rowIndex;
                st.HasPending = true;

                if (!st.Timer.Enabled)
                {
                    try { st.Timer.Start(); } catch { }
                }
            }

            /// <summary>
            /// Handles one pending row per tick. It finds the columns, commits edits, resets the
            /// bound items for the row and its neighbours, then raises the grid's cell events for
            /// lat and lng on those rows and repaints them. A pending row outside the current grid
            /// is dropped without repainting.
            /// </summary>
            private static void DoWork(GridState st)
            {
                var g = st.Grid;
                if (g == null) return;

                if (!st.HasPending)
                {
                    try { st.Timer.Stop(); } catch { }
                    return;
                }

                int rr = st.PendingRow;
                // The pending flag is cleared before the work, so a request made during the work
                // is kept for the next tick.
                st.HasPending = false;

                int rowCount = 0;
                try { rowCount = g.Rows.Count; } catch { }
                if (rr < 0 || rr >= rowCount) return;

                // Columns are searched again the first time, and again whenever a stored index is
                // -1 or no longer inside the column list.
                if (!st.InitedCols || st.LatCol < 0 || st.LngCol < 0 || st.LatCol >= g.Columns.Count || st.LngCol >= g.Columns.Count)
                {
                    int latCol = -1, lngCol = -1;
                    try
                    {
                        for (int i = 0; i < g.Columns.Count; i++)
                        {
                            var col = g.Columns[i];
                            var name = (col.Name ?? "").Trim();
                            var header = (col.HeaderText ?? "").Trim();
                            // The first column whose name or header equals "Lat" or "Latitude",
                            // ignoring case, is the latitude column. Longitude works the same way
                            // with "Lng", "Lon" or "Longitude".
                            if (latCol < 0)
                            {
                                if (name.Equals("Lat", StringComparison.OrdinalIgnoreCase) ||
                                    name.Equals("Latitude", StringComparison.OrdinalIgnoreCase) ||
                                    header.Equals("Lat", StringComparison.OrdinalIgnoreCase) ||
                                    header.Equals("Latitude", StringComparison.OrdinalIgnoreCase))
                                {
                                    latCol = i;
                                }
                            }
                            if (lngCol < 0)
                            {
                                if (name.Equals("Lng", StringComparison.OrdinalIgnoreCase) ||
                                    name.Equals("Lon", StringComparison.OrdinalIgnoreCase) ||
                                    name.Equals("Longitude", StringComparison.OrdinalIgnoreCase) ||
                                    header.Equals("Lng", StringComparison.OrdinalIgnoreCase) ||
                                    header.Equals("Lon", StringComparison.OrdinalIgnoreCase) ||
                                    header.Equals("Longitude", StringComparison.OrdinalIgnoreCase))
                                {
                                    lngCol = i;
                                }
                            }
                        }
                    }
                    catch { }
                    st.LatCol = latCol;
                    st.LngCol = lngCol;
                    st.InitedCols = true;
                }

                int latC = st.LatCol, lngC = st.LngCol;

                // The protected grid methods are looked up once per grid state. A method that is
                // not found stays null and its events are skipped.
                if (!st.InitedOnX)
                {
                    try
                    {
                        var t = typeof(DataGridView);
                        st.OnCellValueChanged = t.GetMethod("OnCellValueChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        st.OnCellEndEdit      = t.GetMethod("OnCellEndEdit",      System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        st.InitedOnX = true;
                    }
                    catch { }
                }
                var onCVC = st.OnCellValueChanged;
                var onCEE = st.OnCellEndEdit;

                try
                {
                    if (g.IsCurrentCellInEditMode)
                    {
                        g.CommitEdit(DataGridViewDataErrorContexts.Commit);
                        g.EndEdit();
                    }
                    g.EndEdit();

                    var bs = g.DataSource as BindingSource;
                    if (bs != null)
                    {
                        var prev = bs.RaiseListChangedEvents;
                        try
                        {
                            bs.RaiseListChangedEvents = false;
                            bs.EndEdit();
                            // Neighbour resets stay inside the grid. For example, with rr 0 only
                            // rows 0 and 1 are reset.
                            try { if (rr > 0) bs.ResetItem(rr - 1); } catch { }
                            try { bs.ResetItem(rr); } catch { }
                            try { if (rr + 1 < rowCount) bs.ResetItem(rr + 1); } catch { }
                        }
                        finally { bs.RaiseListChangedEvents = prev; }
                    }
                }
                catch { }

                // Without both coordinate columns there are no cells to raise events for, so the
                // rows are only repainted.
                if (latC < 0 || lngC < 0)
                {
                    TryInvalidate3(g, rr, rowCount);
                    return;
                }

                // Value-changed events go to every row in the window first, then end-edit events,
                // each for both lat and lng. The window is the row and its neighbours that exist:
                // with rr 0 and 3 rows, rows 0 and 1.
                try
                {
                    if (onCVC != null)
                    {
                        onCVC.Invoke(g, new object[] { new DataGridViewCellEventArgs(latC, rr) });
                        onCVC.Invoke(g, new object[] { new DataGridViewCellEventArgs(lngC, rr) });

                        if (rr > 0)
                        {
                            onCVC.Invoke(g, new object[] { new DataGridViewCellEventArgs(latC, rr - 1) });
                            onCVC.Invoke(g, new object[] { new DataGridViewCellEventArgs(lngC, rr - 1) });
                        }
                        if (rr + 1 < rowCount)
                        {
                            onCVC.Invoke(g, new object[] { new DataGridViewCellEventArgs(latC, rr + 1) });
                            onCVC.Invoke(g, new object[] { new DataGridViewCellEventArgs(lngC, rr + 1) });
                        }
                    }
                    if (onCEE != null)
                    {
                        onCEE.Invoke(g, new object[] { new DataGridViewCellEventArgs(latC, rr) });
                        onCEE.Invoke(g, new object[] { new DataGridViewCellEventArgs(lngC, rr) });

                        if (rr > 0)
                        {
                            onCEE.Invoke(g, new object[] { new DataGridViewCellEventArgs(latC, rr - 1) });
                            onCEE.Invoke(g, new object[] { new DataGridViewCellEventArgs(lngC, rr - 1) });
                        }
                        if (rr + 1 < rowCount)
                        {
                            onCEE.Invoke(g, new object[] { new DataGridViewCellEventArgs(latC, rr + 1) });
                            onCEE.Invoke(g, new object[] { new DataGridViewCellEventArgs(lngC, rr + 1) });
                        }
                    }
                }
                catch { }

                TryInvalidate3(g, rr, rowCount);
            }

            /// <summary>
            /// Invalidates the row and whichever neighbours exist, then calls Update to paint them
            /// right away. Each step catches its own exceptions.
            /// </summary>
            private static void TryInvalidate3(DataGridView grid, int rowIndex, int rowCount)
            {
                try { if (rowIndex > 0) grid.InvalidateRow(rowIndex - 1); } catch { }
                try { grid.InvalidateRow(rowIndex); } catch { }
                try { if (rowIndex + 1 < rowCount) grid.InvalidateRow(rowIndex + 1); } catch { }
                try { grid.Update(); } catch { }
            }
        }

        /// <summary>
        /// Reflection lookups, a per-grid column cache and per-grid epoch counters for debouncing
        /// row posts.
        /// </summary>
        private static class __NudgeCache
        {
            private static MethodInfo _onCellValueChanged;
            private static MethodInfo _onCellEndEdit;

            /// <summary>
            /// Cached latitude and longitude column indexes, boxed in ColBox so they can be stored
            /// in a ConditionalWeakTable.
            /// </summary>
            private struct Cols { public int Lat, Lng; public Cols(int a, int b) { Lat = a; Lng = b; } }

            private sealed class ColBox
            {
                public readonly Cols V;
                public ColBox(Cols v) { V = v; }
            }

            private static readonly ConditionalWeakTable<DataGridView, ColBox> _colCache =
                new ConditionalWeakTable<DataGridView, ColBox>();

            internal sealed class GridState
            {
                /// <summary>
                /// LastPostedEpoch and LastPostedTick describe the last accepted request, and
                /// LastCommittedEpoch the newest one marked complete.
                /// </summary>
                public int LastPostedEpoch;
                public int LastCommittedEpoch;
                public int LastPostedTick;
            }

            private static readonly ConditionalWeakTable<DataGridView, GridState> _gs =
                new ConditionalWeakTable<DataGridView, GridState>();

            private const int DebounceMs = 24;

            internal static int GlobalSeq = 0;

            /// <summary>
            /// Looked up on first access and kept afterwards. Two racing first accesses find the
            /// same method.
            /// </summary>
            internal static MethodInfo OnCellValueChanged =>
                _onCellValueChanged ?? (_onCellValueChanged =
                    typeof(DataGridView).GetMethod("OnCellValueChanged",
                        BindingFlags.Instance | BindingFlags.NonPublic));

            internal static MethodInfo OnCellEndEdit =>
                _onCellEndEdit ?? (_onCellEndEdit =
                    typeof(DataGridView).GetMethod("OnCellEndEdit",
                        BindingFlags.Instance | BindingFlags.NonPublic));

            /// <summary>
            /// Returns the cached pair when both indexes still point at existing columns. Otherwise
            /// the columns are searched again. When the grid already has an entry, Add throws, the
            /// error is ignored, and the new values are returned without being stored.
            /// </summary>
            internal static void GetLatLngCols(DataGridView grid, out int latCol, out int lngCol)
            {
                ColBox box;
                if (_colCache.TryGetValue(grid, out box))
                {
                    latCol = box.V.Lat;
                    lngCol = box.V.Lng;
                    if (latCol >= 0 && latCol < grid.Columns.Count && grid.Columns[latCol] != null &&
                        lngCol >= 0 && lngCol < grid.Columns.Count && grid.Columns[lngCol] != null)
                        return;
                }

                int lat = -1, lng = -1;
                try
                {
                    for (int i = 0; i < grid.Columns.Count; i++)
                    {
                        var col = grid.Columns[i];
                        var name = (col.Name ?? "").Trim();
                        var header = (col.HeaderText ?? "").Trim();

                        if (lat < 0)
                        {
                            if (name.Equals("Lat", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("Latitude", StringComparison.OrdinalIgnoreCase) ||
                                header.Equals("Lat", StringComparison.OrdinalIgnoreCase) ||
                                header.Equals("Latitude", StringComparison.OrdinalIgnoreCase))
                            {
                                lat = i;
                            }
                        }
                        if (lng < 0)
                        {
                            if (name.Equals("Lng", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("Lon", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("Longitude", StringComparison.OrdinalIgnoreCase) ||
                                header.Equals("Lng", StringComparison.OrdinalIgnoreCase) ||
                                header.Equals("Lon", StringComparison.OrdinalIgnoreCase) ||
                                header.Equals("Longitude", StringComparison.OrdinalIgnoreCase))
                            {
                                lng = i;
                            }
                        }
                    }
                }
                catch { }

                latCol = lat;
                lngCol = lng;

                try { _colCache.Add(grid, new ColBox(new Cols(lat, lng))); } catch { }
            }

            /// <summary>
            /// Creates the state on first use. A racing Add that throws is ignored, and the caller
            /// gets the instance it built.
            /// </summary>
            internal static GridState GetGridState(DataGridView grid)
            {
                GridState s;
                if (!_gs.TryGetValue(grid, out s))
                {
                    s = new GridState();
                    try { _gs.Add(grid, s); } catch { }
                }
                return s;
            }

            /// <summary>
            /// Turns down a request when its epoch is not newer than the last one posted and it
            /// comes within 24 ms of that post. For example, after epoch 7 at tick 1000, epoch 7 at
            /// tick 1010 is refused, epoch 7 at tick 1030 is accepted, and epoch 8 at tick 1005 is
            /// accepted.
            /// </summary>
            internal static bool TryScheduleOnce(DataGridView grid, GridState s, int epoch, int nowTick)
            {
                if (epoch <= s.LastPostedEpoch && (nowTick - s.LastPostedTick) <= DebounceMs)
                    return false;

                s.LastPostedEpoch = epoch;
                s.LastPostedTick  = nowTick;
                return true;
            }

            /// <summary>
            /// True only for the newest posted epoch when it has not been completed yet.
            /// </summary>
            internal static bool IsStillLatest(GridState s, int epoch)
            {
                return epoch == s.LastPostedEpoch && epoch > s.LastCommittedEpoch;
            }

            /// <summary>
            /// The completed epoch only moves forward, so completing an older epoch late leaves it
            /// where it is.
            /// </summary>
            internal static void MarkCompleted(GridState s, int epoch)
            {
                if (epoch > s.LastCommittedEpoch) s.LastCommittedEpoch = epoch;
            }
        }

        /// <summary>
        /// Per-grid caches of column indexes and reflected grid and planner methods, plus batching
        /// that holds back refreshes while many rows change.
        /// </summary>
        public static class __FastCache
        {
            private static readonly ConditionalWeakTable<DataGridView, GridCache> _gridCache =
                new ConditionalWeakTable<DataGridView, GridCache>();

            private static readonly ConditionalWeakTable<DataGridView, BatchState> _batch =
                new ConditionalWeakTable<DataGridView, BatchState>();

            public sealed class GridCache
            {
                /// <summary>
                /// ColsStamp is the column count when LatCol and LngCol were found. A different
                /// count makes For search the columns again.
                /// </summary>
                public int LatCol = -1, LngCol = -1, ColsStamp = -1;

                public MethodInfo Grid_OnCellValueChanged;
                public MethodInfo Grid_OnCellEndEdit;
                public MethodInfo Grid_OnCurrentCellChanged;

                public MethodInfo FP_RowsAdded;
                public MethodInfo FP_CellValueChanged;
                public MethodInfo FP_CellEndEdit;
                public MethodInfo FP_CurrentCellChanged;

                public MethodInfo FP_UpdateWaypointList;
                public MethodInfo FP_RefreshMission;
                public MethodInfo FP_UpdateMapOverlays;
                public MethodInfo FP_RefreshUI;
            }

            private sealed class BatchState
            {
                /// <summary>
                /// Nesting counts open batch scopes. MinRow..MaxRow is the range of dirty rows, and
                /// MaxRow -1 marks an empty range.
                /// </summary>
                public int Nesting;
                public bool AnyDirty;
                public int MinRow = int.MaxValue;
                public int MaxRow = -1;

                public object PaintCookie;

                /// <summary>
                /// True only when BeginBatch's own SuspendLayout call succeeded, so FlushBatch
                /// knows whether to resume it.
                /// </summary>
                public bool LayoutSuspended;
            }

            /// <summary>
            /// Reentry counter kept separately for each thread. ReentryScope raises it and its
            /// disposal lowers it.
            /// </summary>
            [ThreadStatic] private static int _busy;

            /// <summary>
            /// Disposing lowers the counter but never below zero, so disposing a scope twice cannot
            /// make it negative.
            /// </summary>
            public static IDisposable ReentryScope()
            {
                _busy++;
                return new Scope(() => { _busy = (_busy > 0) ? (_busy - 1) : 0; });
            }

            /// <summary>
            /// Returns the grid's cache and fills in what is missing. Columns are searched again
            /// when the column count changed or an index is -1. Each reflected slot is looked up
            /// only while it is null. The slots are kept per grid, not per planner, and are invoked
            /// on whatever planner the caller passes.
            /// </summary>
            public static GridCache For(DataGridView grid, object flightPlanner)
            {
                // Returns the Index of the first column whose trimmed name or header equals any of
                // the aliases, ignoring case, or -1 if none does.
                int FindCol(DataGridView g, params string[] names)
                {
                    try
                    {
                        foreach (DataGridViewColumn col in g.Columns)
                        {
                            string name   = (col.Name ?? "").Trim();
                            string header = (col.HeaderText ?? "").Trim();
                            for (int i = 0; i < names.Length; i++)
                            {
                                if (string.Equals(name, names[i], StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(header, names[i], StringComparison.OrdinalIgnoreCase))
                                    return col.Index;
                            }
                        }
                    }
                    catch { }
                    return -1;
                }

                MethodInfo GetFP(Type t, string name, Type[] ps)
                {
                    try { return t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ps, null); }
                    catch { return null; }
                }

                MethodInfo GetFP0(Type t, string name)
                {
                    try { return t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null); }
                    catch { return null; }
                }

                GridCache c;
                if (!_gridCache.TryGetValue(grid, out c))
                {
                    c = new GridCache();
                    _gridCache.Add(grid, c);
                }

                int ncols = 0; try { ncols = grid.Columns != null ? grid.Columns.Count : 0; } catch { }
                // For example, adding a column changes the count from 12 to 13, so both indexes
                // are searched again on the next call.
                if (c.ColsStamp != ncols || c.LatCol < 0 || c.LngCol < 0)
                {
                    c.LatCol = FindCol(grid, "Lat", "Latitude", "lat");
                    c.LngCol = FindCol(grid, "Lng", "Lon", "Longitude", "lng", "long");
                    c.ColsStamp = ncols;
                }

                if (c.Grid_OnCellValueChanged == null)
                    c.Grid_OnCellValueChanged = typeof(DataGridView).GetMethod("OnCellValueChanged", BindingFlags.Instance | BindingFlags.NonPublic);

                if (c.Grid_OnCellEndEdit == null)
                    c.Grid_OnCellEndEdit = typeof(DataGridView).GetMethod("OnCellEndEdit", BindingFlags.Instance | BindingFlags.NonPublic);

                if (c.Grid_OnCurrentCellChanged == null)
                    c.Grid_OnCurrentCellChanged = typeof(DataGridView).GetMethod("OnCurrentCellChanged", BindingFlags.Instance | BindingFlags.NonPublic);

                if (flightPlanner != null)
                {
                    var tfp = flightPlanner.GetType();

                    if (c.FP_RowsAdded == null)
                        c.FP_RowsAdded = GetFP(tfp, "gridviewwaypoints_RowsAdded", new[] { typeof(object), typeof(DataGridViewRowsAddedEventArgs) });

                    if (c.FP_CellValueChanged == null)
                        c.FP_CellValueChanged = GetFP(tfp, "gridviewwaypoints_CellValueChanged", new[] { typeof(object), typeof(DataGridViewCellEventArgs) });

                    if (c.FP_CellEndEdit == null)
                        c.FP_CellEndEdit = GetFP(tfp, "gridviewwaypoints_CellEndEdit", new[] { typeof(object), typeof(DataGridViewCellEventArgs) });

                    if (c.FP_CurrentCellChanged == null)
                        c.FP_CurrentCellChanged = GetFP(tfp, "gridviewwaypoints_CurrentCellChanged", new[] { typeof(object), typeof(EventArgs) });

                    // Each slot takes the first parameterless method in its fallback chain. For
                    // example, RefreshWaypointList is used only when UpdateWaypointList does not
                    // exist.
                    if (c.FP_UpdateWaypointList == null)
                        c.FP_UpdateWaypointList =
                            GetFP0(tfp, "UpdateWaypointList") ??
                            GetFP0(tfp, "RefreshWaypointList") ??
                            GetFP0(tfp, "RefreshWayPointList");

                    if (c.FP_RefreshMission == null)
                        c.FP_RefreshMission =
                            GetFP0(tfp, "RefreshMission") ??
                            GetFP0(tfp, "RebuildMission") ??
                            GetFP0(tfp, "UpdateWaypoints");

                    if (c.FP_UpdateMapOverlays == null)
                        c.FP_UpdateMapOverlays =
                            GetFP0(tfp, "UpdateMapOverlays") ??
                            GetFP0(tfp, "DrawWaypoints") ??
                            GetFP0(tfp, "DrawWps");

                    if (c.FP_RefreshUI == null)
                        c.FP_RefreshUI =
                            GetFP0(tfp, "RefreshUI") ??
                            GetFP0(tfp, "Refresh");
                }
                return c;
            }

            /// <summary>
            /// A valid index resets just that item. Any other index, such as -1 or one past the
            /// end, resets all bindings without a metadata change.
            /// </summary>
            public static void SafeResetItem(BindingSource bs, int index)
            {
                if (bs == null) return;
                try
                {
                    if (index >= 0 && index < bs.Count) bs.ResetItem(index);
                    else bs.ResetBindings(false);
                }
                catch { }
            }

            public static bool IsBatching(DataGridView grid)
            {
                if (grid == null) return false;
                BatchState s;
                if (!_batch.TryGetValue(grid, out s)) return false;
                return s.Nesting > 0;
            }

            /// <summary>
            /// The outermost BeginBatch clears the dirty range and suspends layout. Disposing the
            /// returned scope only lowers the nesting count and does not resume layout or refresh
            /// anything, so FlushBatch or ReleaseBatchWithoutProjection must follow to end the
            /// batch. A null grid gets a scope that does nothing.
            /// </summary>
            public static IDisposable BeginBatch(DataGridView grid)
            {
                if (grid == null) return new Scope(null);

                BatchState s;
                if (!_batch.TryGetValue(grid, out s)) { s = new BatchState(); _batch.Add(grid, s); }

                s.Nesting++;
                if (s.Nesting == 1)
                {
                    s.AnyDirty = false; s.MinRow = int.MaxValue; s.MaxRow = -1;
                    SuspendPaint(grid, out s.PaintCookie);
                    try { grid.SuspendLayout(); s.LayoutSuspended = true; } catch { s.LayoutSuspended = false; }
                }

                return new Scope(() => { try { if (s.Nesting > 0) s.Nesting--; } catch { } });
            }

            /// <summary>
            /// Widens the dirty range. Calls made outside an open batch, or for a grid that never
            /// batched, are ignored.
            /// </summary>
            public static void MarkDirty(DataGridView grid, int row)
            {
                if (grid == null) return;
                BatchState s;
                if (!_batch.TryGetValue(grid, out s)) return;
                if (s.Nesting <= 0) return;
                if (row < s.MinRow) s.MinRow = row;
                if (row > s.MaxRow) s.MaxRow = row;
                s.AnyDirty = true;
            }

            /// <summary>
            /// Ends the batch whatever the nesting, since it sets the count to 0. It runs the
            /// planner's list, mission, overlay and UI refreshes, repaints the dirty rows plus one
            /// row on each side, and releases both layout suspensions. For example, dirty rows 4..7
            /// in a 10-row grid repaint rows 3..8. A grid that never batched returns without
            /// refreshing.
            /// </summary>
            public static void FlushBatch(DataGridView grid, object flightPlanner)
            {
                if (grid == null) return;

                BatchState s;
                if (!_batch.TryGetValue(grid, out s)) return;

                s.Nesting = 0;

                // With no dirty rows, from 0 and to -1 give a count of 0, so no row is
                // invalidated, but Update and the refreshes still run.
                int from = s.AnyDirty ? (s.MinRow - 1) : 0;
                int to = s.AnyDirty ? (s.MaxRow + 1) : -1;

                int last = 0; try { last = grid.Rows.Count - 1; } catch { }
                // Clamping keeps the widened range inside the grid. For example, dirty rows 0..9
                // in a 10-row grid become -1..10, then 0..9.
                if (from < 0)  from = 0;
                if (to > last) to = last;
                int count = (to >= from) ? (to - from + 1) : 0;

                var cache = For(grid, flightPlanner);

                if (flightPlanner != null)
                {
                    try
                    {
                        if (cache.FP_UpdateWaypointList != null) cache.FP_UpdateWaypointList.Invoke(flightPlanner, null);
                        if (cache.FP_RefreshMission     != null) cache.FP_RefreshMission.Invoke(flightPlanner, null);
                        if (cache.FP_UpdateMapOverlays  != null) cache.FP_UpdateMapOverlays.Invoke(flightPlanner, null);
                        if (cache.FP_RefreshUI          != null) cache.FP_RefreshUI.Invoke(flightPlanner, null);
                    }
                    catch { }
                }

                try
                {
                    if (count > 0)
                    {
                        for (int r = from; r <= to; r++) grid.InvalidateRow(r);
                    }
                    grid.Update();
                }
                catch { }

                // ResumePaint releases the suspension taken through SuspendPaint, and the
                // ResumeLayout below releases the direct one taken in BeginBatch.
                ResumePaint(grid, s.PaintCookie);
                if (s.LayoutSuspended)
                {
                    try { grid.ResumeLayout(false); } catch { }
                    s.LayoutSuspended = false;
                }

                s.AnyDirty = false; s.MinRow = int.MaxValue; s.MaxRow = -1;
            }

            /// <summary>
            /// Ends a batch like FlushBatch but skips the planner refreshes and only repaints the
            /// dirty rows. It returns at once when no scope is open, layout is not suspended and
            /// nothing is dirty.
            /// </summary>
            public static void ReleaseBatchWithoutProjection(DataGridView grid)
            {
                if (grid == null) return;

                BatchState s;
                if (!_batch.TryGetValue(grid, out s)) return;
                if (s.Nesting <= 0 && !s.LayoutSuspended && !s.AnyDirty) return;

                s.Nesting = 0;

                int from = s.AnyDirty ? (s.MinRow - 1) : 0;
                int to = s.AnyDirty ? (s.MaxRow + 1) : -1;

                int last = 0; try { last = grid.Rows.Count - 1; } catch { }
                if (from < 0)  from = 0;
                if (to > last) to = last;

                try
                {
                    if (to >= from)
                        for (int r = from; r <= to; r++) grid.InvalidateRow(r);
                }
                catch { }

                ResumePaint(grid, s.PaintCookie);
                if (s.LayoutSuspended)
                {
                    try { grid.ResumeLayout(false); } catch { }
                    s.LayoutSuspended = false;
                }

                s.AnyDirty = false; s.MinRow = int.MaxValue; s.MaxRow = -1;
                s.PaintCookie = null;
            }

            /// <summary>
            /// Only suspends layout and always hands back a null cookie. Each call must be paired
            /// with ResumePaint to release the suspension.
            /// </summary>
            public static void SuspendPaint(Control ctrl, out object cookie)
            {
                cookie = null;
                try
                {
                    ctrl.SuspendLayout(); // 只做布局挂起
                }
                catch { }
            }

            /// <summary>
            /// Resumes layout without an immediate layout pass, then invalidates and calls Update,
            /// which repaints right away. The cookie is not read.
            /// </summary>
            public static void ResumePaint(Control ctrl, object cookie)
            {
                try
                {
                    ctrl.ResumeLayout(false);     // 解除布局挂起
                    ctrl.Invalidate();      // 标记重绘
                    ctrl.Update();          // 立即重绘
                }
                catch { }
            }

            /// <summary>
            /// Runs its action once per Dispose call and swallows any exception. A null action
            /// makes Dispose do nothing.
            /// </summary>
            private sealed class Scope : IDisposable
            {
                private readonly Action _onDispose;
                public Scope(Action a) { _onDispose = a; }
                public void Dispose() { try { if (_onDispose != null) _onDispose(); } catch { } }
            }
        }

        /// <summary>
        /// True when any bool field or readable bool property on the planner is set and its
        /// lower-cased name contains both an add keyword and a context keyword. For example,
        /// "isAddingWaypoint" counts because it contains "add" and "waypoint", and "drawPolygon"
        /// counts through "draw" and "poly". "autoAdd" has no context keyword and is ignored. This
        /// is stricter than FPAccess.IsAddModeActive.
        /// </summary>
        private bool IsAddPlacementMode(object fp)
        {
            if (fp == null) return false;
            var F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            try
            {
                var t = fp.GetType();

                string[] keyAdd = new[] { "add", "placing", "place", "draw", "create", "insert" };
                string[] keyCtx = new[] { "wp", "waypoint", "point", "poly", "mission", "line", "path" };

                foreach (var f in t.GetFields(F))
                {
                    if (f.FieldType != typeof(bool)) continue;
                    var n = (f.Name ?? "").ToLowerInvariant();

                    bool isAddLike = false;
                    for (int i = 0; i < keyAdd.Length; i++)
                        if (n.Contains(keyAdd[i])) { isAddLike = true; break; }
                    if (!isAddLike) continue;

                    bool hasCtx = false;
                    for (int i = 0; i < keyCtx.Length; i++)
                        if (n.Contains(keyCtx[i])) { hasCtx = true; break; }
                    if (!hasCtx) continue;

                    bool active = false;
                    try { active = (bool)f.GetValue(fp); } catch { }
                    if (active) return true;
                }

                foreach (var p in t.GetProperties(F))
                {
                    if (p.PropertyType != typeof(bool) || !p.CanRead) continue;
                    var n = (p.Name ?? "").ToLowerInvariant();

                    bool isAddLike = false;
                    for (int i = 0; i < keyAdd.Length; i++)
                        if (n.Contains(keyAdd[i])) { isAddLike = true; break; }
                    if (!isAddLike) continue;

                    bool hasCtx = false;
                    for (int i = 0; i < keyCtx.Length; i++)
                        if (n.Contains(keyCtx[i])) { hasCtx = true; break; }
                    if (!hasCtx) continue;

                    bool active = false;
                    try { active = (bool)p.GetValue(fp, null); } catch { }
                    if (active) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Finds the first planner field whose value's type name contains "map". It sets the drag
        /// button to Right in add mode and Left otherwise, turns on CanDragMap, and refreshes the
        /// map. The search stops at the first such field even if that object has none of these
        /// members.
        /// </summary>
        private void EnsureMapDragState(object fp, bool addMode)
        {
            if (fp == null) return;
            var F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            try
            {
                var fields = fp.GetType().GetFields(F);
                for (int i = 0; i < fields.Length; i++)
                {
                    object v = null;
                    try { v = fields[i].GetValue(fp); } catch { }
                    if (v == null) continue;

                    var t = v.GetType();
                    var tn = (t.FullName ?? "").ToLowerInvariant();
                    if (!(tn.Contains("gmap") || tn.Contains("map"))) continue;

                    var btnWanted = addMode ? MouseButtons.Right : MouseButtons.Left;
                    try
                    {
                        var p = t.GetProperty("DragButton", F);
                        if (p != null && p.CanWrite) p.SetValue(v, btnWanted, null);
                    }
                    catch { }

                    try
                    {
                        var p2 = t.GetProperty("CanDragMap", F);
                        if (p2 != null && p2.CanWrite) p2.SetValue(v, true, null);
                    }
                    catch { }

                    try { var m = t.GetMethod("Refresh", F); if (m != null) m.Invoke(v, null); }
                    catch { }

                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Shared by all adapter instances. The lock guards _overlaySw and _overlayPending in
        /// CoalescedOverlay, and the stopwatch measures time since the last overlay that ran at
        /// once.
        /// </summary>
        private static readonly object _overlayLock = new object();
        private static Stopwatch _overlaySw = InitSw();

        /// <summary>
        /// Calls every candidate method the planner has, not just the first one found. Each name is
        /// tried with no parameters, then (object, EventArgs), then (object,
        /// DataGridViewCellEventArgs), and only the first signature that exists is called.
        /// Afterwards the first DataGridView field that GetFields returns on the planner is
        /// invalidated and refreshed.
        /// </summary>
        private void TriggerFlightPlannerRecompute()
        {
            object fp = null;
            try { fp = MainV2.instance?.FlightPlanner; } catch { }
            if (fp == null) return;

            var candidates = new[]
            {
                "updateWPParams",
                "updateWP",
                "gridviewwaypoints_CellValueChanged",
                "gridviewwaypoints_CellEndEdit",
                "CalculateDistances",
                "CalculateDistance",
                "CalculateBearings",
                "CalculateBearing",
                "CalculateAngles",
                "Recalculate",
                "UpdateWaypointList",
                "RefreshWayPointList",
                "RefreshWaypointList",
                "RefreshWps",
                "RebuildMission",
                "RefreshMission",
                "UpdateWaypoints",
                "DrawWaypoints",
                "DrawWps",
                "UpdateMapOverlays",
                "CommitGridChanges",
                "Commit",
                "RefreshUI",
                "Refresh",
                "Invalidate"
            };

            int row = -1;
            try { row = Grid?.CurrentCell?.RowIndex ?? -1; } catch { }
            // With no current cell but at least one row, row falls back to 0.
            if (row < 0 && Grid != null && Grid.Rows.Count > 0) row = Math.Min(0, Grid.Rows.Count - 1);

            int latCol = -1, lngCol = -1;
            try
            {
                for (int c = 0; c < Grid.Columns.Count; c++)
                {
                    var col = Grid.Columns[c];
                    var colName = (col.Name ?? "").Trim();
                    var header  = (col.HeaderText ?? "").Trim();

                    if (latCol < 0 && (colName.Equals("Lat", StringComparison.OrdinalIgnoreCase)
                                    || colName.Equals("Latitude", StringComparison.OrdinalIgnoreCase)
                                    || header.Equals("Lat", StringComparison.OrdinalIgnoreCase)
                                    || header.Equals("Latitude", StringComparison.OrdinalIgnoreCase)))
                    {
                        latCol = c;
                    }
                    if (lngCol < 0 && (colName.Equals("Lng", StringComparison.OrdinalIgnoreCase)
                                    || colName.Equals("Lon", StringComparison.OrdinalIgnoreCase)
                                    || colName.Equals("Longitude", StringComparison.OrdinalIgnoreCase)
                                    || header.Equals("Lng", StringComparison.OrdinalIgnoreCase)
                                    || header.Equals("Lon", StringComparison.OrdinalIgnoreCase)
                                    || header.Equals("Longitude", StringComparison.OrdinalIgnoreCase)))
                    {
                        lngCol = c;
                    }
                }
            }
            catch { }

            foreach (string name in candidates)
            {
                try
                {
                    var tfp = fp.GetType();
                    var m = tfp.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (m != null)
                    {
                        try { m.Invoke(fp, null); } catch { }
                        continue;
                    }

                    m = tfp.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(object), typeof(EventArgs) }, null);
                    if (m != null)
                    {
                        try { m.Invoke(fp, new object[] { Grid ?? (object)fp, EventArgs.Empty }); } catch { }
                        continue;
                    }

                    var cellArgsType = typeof(DataGridViewCellEventArgs);
                    m = tfp.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(object), cellArgsType }, null);
                    if (m != null)
                    {
                        // Cell-event handlers get the latitude column, or column 0 when none was
                        // found, and the current row, or row 0.
                        int c = (latCol >= 0) ? latCol : 0;
                        int r = (row >= 0) ? row : 0;
                        var ev = Activator.CreateInstance(cellArgsType, new object[] { c, r });
                        try { m.Invoke(fp, new object[] { Grid ?? (object)fp, ev }); } catch { }
                    }
                }
                catch { }
            }

            try
            {
                var field = fp.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                              .FirstOrDefault(f => typeof(DataGridView).IsAssignableFrom(f.FieldType));
                var fpGrid = field?.GetValue(fp) as DataGridView;
                if (fpGrid != null)
                {
                    try { fpGrid.Invalidate(); fpGrid.Refresh(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// For each name, GetMethod is tried and only a parameterless method is invoked. Failures,
        /// including names that resolve to more than one overload, are swallowed, so the remaining
        /// names still run.
        /// </summary>
        private static void InvokeByNames(object target, string[] names)
        {
            if (target == null || names == null || names.Length == 0) return;
            var t = target.GetType();
            foreach (var name in names)
            {
                try
                {
                    var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m != null && m.GetParameters().Length == 0) m.Invoke(target, null);
                }
                catch { }
            }
        }

        /// <summary>
        /// Re-inserts a snapshot. When the grid is bound to a list, a new element of the list's
        /// item type is built, filled through member aliases and inserted at the clamped index. The
        /// planner's RowsAdded handler is then raised and the grid cells are overwritten with the
        /// snapshot text. Otherwise, or if any of that fails, it falls back to InsertRowAt on the
        /// grid itself. InsertRowAt refreshes itself, so that path commits twice.
        /// </summary>
        public void InsertWaypointSmart(WaypointRow snapshot)
        {
            try
            {
                var raw = Grid.DataSource;

                IList list = null;
                BindingSource bsRef = null;
                if (raw is BindingSource bs)
                {
                    bsRef = bs;
                    list = bs.List;
                }
                else
                {
                    list = raw as IList;
                }

                if (list != null)
                {
                    Type et = null;
                    var t = list.GetType();

                    // A List<T> or other generic list gives T. A non-generic list uses the runtime
                    // type of its first item, so an empty non-generic list has no type and the
                    // grid-row fallback is used.
                    if (t.IsGenericType) et = t.GetGenericArguments().FirstOrDefault();
                    if (et == null && list.Count > 0) et = list[0]?.GetType();

                    // The item type needs a public parameterless constructor. Without one, the
                    // grid-row path is used.
                    if (et != null && et.GetConstructor(Type.EmptyTypes) != null)
                    {
                        var obj = Activator.CreateInstance(et);

                        TrySetMember(et, obj, new[] { "Command", "Cmd" }, snapshot.Command);
                        TrySetMember(et, obj, new[] { "Lat", "Latitude", "lat" }, snapshot.Lat);
                        TrySetMember(et, obj, new[] { "Lng", "Lon", "Longitude", "lng", "long" }, snapshot.Lon);
                        TrySetMember(et, obj, new[] { "Alt", "Altitude", "alt" }, snapshot.Alt);

                        TrySetMember(et, obj, new[] { "Param1", "P1", "A" }, snapshot.Param1);
                        TrySetMember(et, obj, new[] { "Param2", "P2", "B" }, snapshot.Param2);
                        TrySetMember(et, obj, new[] { "Param3", "P3", "C" }, snapshot.Param3);
                        TrySetMember(et, obj, new[] { "Param4", "P4", "D" }, snapshot.Param4);

                        var frameCanon = NormalizeFrameText(snapshot.Frame);
                        // The frame is normalized first, so the member receives 0, 3 or 10 for the
                        // known names, or the raw text when the member is a string.
                        TrySetFrameMember(et, obj, new[] { "Frame", "Coord", "frame" }, frameCanon);

                        // The index is clamped into 0..Count. For example, Index 12 on an 8-item
                        // list appends at 8, and Index -3 inserts at 0.
                        int insertAt = Math.Max(0, Math.Min(snapshot.Index, list.Count));

                        bool added = false;
                        try
                        {
                            if (bsRef != null)
                            {
                                // Binding is suspended during the insert and resumed in the
                                // finally block. The fallbacks go from BindingSource.Insert to
                                // BindingSource.Add, then to the raw list's Insert and Add. The
                                // append fallbacks update insertAt, so RowsAdded and WriteRow use
                                // the row's real position.
                                try { bsRef.SuspendBinding(); } catch { }
                                try
                                {
                                    try { bsRef.Insert(insertAt, obj); added = true; }
                                    catch
                                    {
                                        try { bsRef.Add(obj); insertAt = bsRef.Count - 1; added = true; }
                                        catch
                                        {
                                            try { list.Insert(insertAt, obj); added = true; }
                                            catch
                                            {
                                                try { list.Add(obj); insertAt = list.Count - 1; added = true; }
                                                catch { added = false; }
                                            }
                                        }
                                    }
                                }
                                finally { try { bsRef.ResumeBinding(); } catch { } }
                                try { bsRef.EndEdit(); } catch { }
                                // Resetting bindings after the insert makes the grid rebuild its
                                // rows from the list, so the new row exists before WriteRow.
                                try { bsRef.ResetBindings(false); } catch { }
                            }
                            else
                            {
                                try { list.Insert(insertAt, obj); added = true; }
                                catch
                                {
                                    try { list.Add(obj); insertAt = list.Count - 1; added = true; }
                                    catch { added = false; }
                                }
                            }
                        }
                        catch { added = false; }

                        if (added)
                        {
                            try
                            {
                                var fp = MainV2.instance?.FlightPlanner;
                                var cache = __FastCache.For(Grid, fp);
                                if (fp != null && cache != null && cache.FP_RowsAdded != null)
                                {
                                    // The planner is told about exactly one row at insertAt, just
                                    // as if the grid had raised the event.
                                    var ev = new DataGridViewRowsAddedEventArgs(insertAt, 1);
                                    cache.FP_RowsAdded.Invoke(fp, new object[] { Grid, ev });
                                }
                            }
                            catch { }

                            try
                            {
                                if (insertAt >= 0 && insertAt < RowCount)
                                {
                                    // Writing the snapshot text into the cells covers members that
                                    // could not be set on the item, such as a value that failed to
                                    // convert.
                                    WriteRow(insertAt, snapshot);
                                }
                            }
                            catch { }

                            CommitAndRefresh();
                            return;
                        }
                    }
                }
            }
            catch { }

            InsertRowAt(snapshot);
            CommitAndRefresh();
        }

        /// <summary>
        /// Same lookup order as TrySetFrameMember: property, then field, for each alias, ignoring
        /// case. It stops at the first successful write, and the value goes through TryConvert
        /// first.
        /// </summary>
        private static void TrySetMember(Type t, object obj, string[] names, object val)
        {
            foreach (var n in names)
            {
                var pi = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pi != null && pi.CanWrite)
                {
                    if (TryConvert(val, Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType, out var conv))
                    {
                        try { pi.SetValue(obj, conv, null); break; } catch { }
                    }
                }
                var fi = t.GetField(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (fi != null && TryConvert(val, fi.FieldType, out var conf))
                {
                    try { fi.SetValue(obj, conf); } catch { continue; }
                    break;
                }
            }
        }

        /// <summary>
        /// Converts a snapshot value to a member type. Null becomes the type's default: 0 for int,
        /// and null for reference types and nullable fields. Strings have full-width and ASCII
        /// commas turned into dots, so "12,5" gives 12.5 for a double. Enums are parsed by name,
        /// ignoring case, or else by number. Int needs a whole value: "12.0" parses, "12.5" fails.
        /// </summary>
        private static bool TryConvert(object src, Type target, out object conv)
        {
            string AsNormString(object s)
            {
                if (s == null) return null;
                var str = Convert.ToString(s, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                return str.Replace("，", ".").Replace(",", ".").Trim();
            }

            conv = null;
            try
            {
                var ut = Nullable.GetUnderlyingType(target) ?? target;

                if (src == null)
                {
                    // A null source still counts as success. A missing snapshot value therefore
                    // writes the default, for example 0 into an int member, instead of leaving the
                    // member unchanged.
                    conv = target.IsValueType ? Activator.CreateInstance(target) : (object)null;
                    return true;
                }

                if (src is string)
                {
                    var str = AsNormString(src);

                    if (ut.IsEnum)
                    {
                        try { conv = Enum.Parse(ut, str, true); return true; } catch { }
                        if (int.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var k1))
                        { conv = Enum.ToObject(ut, k1); return true; }
                        return false;
                    }

                    if (ut == typeof(double))
                    {
                        if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) { conv = d; return true; }
                        return false;
                    }

                    if (ut == typeof(int))
                    {
                        if (int.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var i)) { conv = i; return true; }
                        return false;
                    }

                    // Other types such as float, decimal or string go through Convert.ChangeType
                    // with the invariant culture, and a failure ends in the outer catch, which
                    // returns false.
                    conv = Convert.ChangeType(str, ut, CultureInfo.InvariantCulture);
                    return true;
                }

                // Non-string enum sources convert through their int value first. Sources that are
                // not IConvertible fall back to parsing their text as a name.
                if (ut.IsEnum)
                {
                    if (src is IConvertible)
                    {
                        try
                        {
                            var k = Convert.ChangeType(src, typeof(int), CultureInfo.InvariantCulture);
                            conv = Enum.ToObject(ut, k);
                            return true;
                        }
                        catch { }
                    }
                    var str = AsNormString(src);
                    try { conv = Enum.Parse(ut, str, true); return true; }
                    catch { return false; }
                }

                conv = Convert.ChangeType(src, ut, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Inserts a raw grid row at the snapshot's index clamped into 0..RowCount, fills it with
        /// WriteRow and refreshes. Nothing here catches exceptions from Rows.Insert, so they reach
        /// the caller.
        /// </summary>
        public void InsertRowAt(WaypointRow snapshot)
        {
            int insertAt = Math.Max(0, Math.Min(snapshot.Index, RowCount));
            Grid.Rows.Insert(insertAt, 1);
            WriteRow(insertAt, snapshot);
            CommitAndRefresh();
        }

        /// <summary>
        /// An index outside the grid is ignored without a refresh. A valid removal always ends with
        /// CommitAndRefresh.
        /// </summary>
        public void RemoveRowAt(int index)
        {
            if (index >= 0 && index < RowCount)
            {
                Grid.Rows.RemoveAt(index);
                CommitAndRefresh();
            }
        }

        /// <summary>
        /// Writes a snapshot's strings into a grid row through column aliases. The frame goes to a
        /// "frame" column, or else a "coord" column, with combo-box columns given a matching item
        /// or value. Non-empty parameters are also copied to the angle, distance, slope and bearing
        /// columns, and Param4 also to a heading column. Invalid rows, or a grid with no columns,
        /// are skipped silently.
        /// </summary>
        private void WriteRow(int rowIndex, WaypointRow wp)
        {
            // Reads a public property, or failing that a public field, by name ignoring case, from
            // a combo box data item. It returns null when neither exists or reading throws.
            object GetMemberValue(object obj, string member)
            {
                if (obj == null || string.IsNullOrEmpty(member)) return null;
                var t = obj.GetType();
                try
                {
                    var prop = t.GetProperty(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (prop != null) return prop.GetValue(obj, null);
                }
                catch { }
                try
                {
                    var fld = t.GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (fld != null) return fld.GetValue(obj);
                }
                catch { }
                return null;
            }

            var g = Grid;
            if (g == null) return;

            int colCount = 0;
            // Ignores the -1 marker of a missing column and swallows cell errors, so one bad
            // column does not stop the others from being written.
            void SetAt(int idx, string val)
            {
                if (idx < 0 || idx >= colCount) return;
                try { g.Rows[rowIndex].Cells[idx].Value = val; } catch { }
            }

            try { colCount = g.Columns.Count; } catch { colCount = 0; }
            if (rowIndex < 0 || rowIndex >= (Grid?.Rows?.Count ?? 0) || colCount <= 0) return;

            int cmdCol=-1, latCol=-1, lngCol=-1, altCol=-1, p1Col=-1, p2Col=-1, p3Col=-1, p4Col=-1, frameCol=-1, coordCol=-1;

            int angleCol=-1, distCol=-1, slopeCol=-1, bearCol=-1;

            int fpFrameCol = -1;

            for (int c = 0; c < colCount; c++)
            {
                var column = g.Columns[c];
                if (column == null) continue;

                string name   = ((column.Name ?? "").Trim());
                string header = ((column.HeaderText ?? "").Trim());
                string nl = name.Length   > 0 ? name.ToLowerInvariant()   : "";
                string hl = header.Length > 0 ? header.ToLowerInvariant() : "";

                Func<string, bool> hit = key => (nl == key) || (hl == key);

                if (cmdCol < 0 && (hit("command") || hit("cmd")))       { cmdCol = c; continue; }
                if (latCol < 0 && (hit("lat") || hit("latitude")))      { latCol = c; continue; }
                if (lngCol < 0 && (hit("lng") || hit("lon") || hit("longitude"))) { lngCol = c; continue; }
                if (altCol < 0 && (hit("alt") || hit("altitude")))      { altCol = c; continue; }

                if (p1Col < 0 && (hit("param1") || hit("p1") || hit("a"))) { p1Col = c; continue; }
                if (p2Col < 0 && (hit("param2") || hit("p2") || hit("b"))) { p2Col = c; continue; }
                if (p3Col < 0 && (hit("param3") || hit("p3") || hit("c"))) { p3Col = c; continue; }
                if (p4Col < 0 && (hit("param4") || hit("p4") || hit("d"))) { p4Col = c; continue; }

                if (angleCol < 0   && (hit("angle")    || hl == "角度"))  { angleCol = c; continue; }
                if (distCol < 0    && (hit("distance") || hit("dist") || hl == "距离")) { distCol = c; continue; }
                if (slopeCol < 0   && (hit("slope")    || hl == "坡度"))  { slopeCol = c; continue; }
                if (bearCol < 0    && (hit("bearing")  || hl == "方向角")) { bearCol = c; continue; }
                // A "heading" column has its own slot here, and Param4 is written into it as well
                // as into the bearing column.
                if (fpFrameCol < 0 && hit("heading"))                      { fpFrameCol = c; continue; }

                if (frameCol < 0 && hit("frame"))    { frameCol = c;  continue; }
                if (coordCol < 0 && hit("coord"))    { coordCol = c;  continue; }
            }

            SetAt(cmdCol, wp.Command);
            SetAt(latCol, wp.Lat);
            SetAt(lngCol, wp.Lon);
            SetAt(altCol, wp.Alt);
            SetAt(p1Col,  wp.Param1);
            SetAt(p2Col,  wp.Param2);
            SetAt(p3Col,  wp.Param3);
            SetAt(p4Col,  wp.Param4);

            // A "frame" column takes priority over a "coord" column when the grid has both.
            int frameColReal = (frameCol >= 0) ? frameCol : coordCol;
            var frameCanon = NormalizeFrameText(wp.Frame);

            if (frameColReal >= 0)
            {
                var col = g.Columns[frameColReal];
                var cell = g.Rows[rowIndex].Cells[frameColReal];

                var cb = col as DataGridViewComboBoxColumn;
                if (cb != null)
                {
                    // A combo box bound to a data source with a ValueMember gets the numeric
                    // frame. For example, "Relative" is written as the int 3. When the frame has
                    // no number, including a null frame, the ValueMember value of the first data
                    // item that has one is written instead.
                    if (cb.DataSource != null && !string.IsNullOrWhiteSpace(cb.ValueMember))
                    {
                        if (ConvertFrameForType(typeof(int), frameCanon, out var intConv) && intConv != null)
                        {
                            try { cell.Value = intConv; } catch { }
                        }
                        else
                        {
                            try
                            {
                                if (cb.DataSource is System.Collections.IEnumerable en)
                                {
                                    foreach (var item in en)
                                    {
                                        var valObj = GetMemberValue(item, cb.ValueMember);
                                        if (valObj != null)
                                        {
                                            try { cell.Value = valObj; } catch { }
                                            break;
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // An unbound combo box gets the item that MatchFrameComboItem finds, or
                        // else its first item. With no items at all, null is written.
                        object matched = MatchFrameComboItem(cb, frameCanon);
                        if (matched == null && cb.Items != null && cb.Items.Count > 0)
                        {
                            try { matched = cb.Items[0]; } catch { }
                        }
                        try { cell.Value = matched; } catch { }
                    }
                }
                else
                {
                    // A plain text column receives the canonical text, such as "Relative", or null
                    // when the snapshot had no frame.
                    SetAt(frameColReal, frameCanon);
                }
            }
            else
            {
                if (frameCol  >= 0) SetAt(frameCol,  frameCanon);
                if (coordCol  >= 0) SetAt(coordCol,  frameCanon);
            }

            // Blank parameters leave the fallback columns as they are, so an empty Param1 does not
            // clear an angle the planner computed.
            if (!string.IsNullOrWhiteSpace(wp.Param1)) SetAt(angleCol, wp.Param1);
            if (!string.IsNullOrWhiteSpace(wp.Param2)) SetAt(distCol,  wp.Param2);
            if (!string.IsNullOrWhiteSpace(wp.Param3)) SetAt(slopeCol, wp.Param3);
            if (!string.IsNullOrWhiteSpace(wp.Param4))
            {
                SetAt(bearCol,    wp.Param4);
                SetAt(fpFrameCol, wp.Param4);
            }
        }

        /// <summary>
        /// Commits pending edits and makes the planner recompute. Calls from other threads are
        /// marshalled with a blocking Invoke. In add mode with user activity in the last 250 ms,
        /// the list, mission and UI refreshes are skipped and only overlays are requested, so
        /// placing points stays responsive. Otherwise the refreshes run first and a coalesced
        /// overlay follows. Both paths reset interaction state while keeping add mode, repaint, and
        /// call MemGeom.MemoryManager once.
        /// </summary>
        public void CommitAndRefresh()
        {
            var g = Grid;
            if (g == null) return;

            if (g.InvokeRequired)
            {
                try { g.Invoke((Action)CommitAndRefresh); } catch { }
                return;
            }

            using (__FastCache.ReentryScope())
            {
                var fp = MainV2.instance?.FlightPlanner;
                var cache = __FastCache.For(g, fp);
                // EnsureCallSites always returns a set of delegates. Its slots are null where a
                // method was not found, and each call below checks for that.
                var cs = EnsureCallSites(cache, g, fp);

                object cookie;
                // Layout is suspended twice, through SuspendPaint and directly, and both paths
                // below resume it twice.
                __FastCache.SuspendPaint(g, out cookie);
                try { g.SuspendLayout(); } catch { }

                try
                {
                    if (g.IsCurrentCellInEditMode)
                    {
                        g.CommitEdit(DataGridViewDataErrorContexts.Commit);
                        g.EndEdit();
                    }

                    g.EndEdit();

                    var bs = g.DataSource as BindingSource;
                    if (bs != null)
                    {
                        var prev = bs.RaiseListChangedEvents;
                        try
                        {
                            bs.RaiseListChangedEvents = false;
                            bs.EndEdit();
                        }
                        finally { bs.RaiseListChangedEvents = prev; }
                    }
                }
                catch { }

                bool addMode = false;
                // Add mode counts when the planner's add flags pass IsAddPlacementMode or the
                // sticky window has not expired.
                try { addMode = (IsAddPlacementMode(fp) || IsStickyAddMode()); } catch { }

                bool recentUser = false;
                // This check uses a fixed 250 ms window, unlike the size-dependent idle window in
                // RequestOverlayIdle.
                try { recentUser = (DateTime.UtcNow - _lastUserActivityUtc).TotalMilliseconds < 250; } catch { }

                if (addMode && recentUser)
                {
                    // Both overlay paths are asked. The coalesced pump runs once the UI thread is
                    // free, and the idle path waits until add mode and user activity have ended.
                    RequestOverlayCoalesced(fp, cache);
                    RequestOverlayIdle(fp, cache);
                    try { ResetFlightPlannerInteractionState_Fast(fp, preserveAddMode: true); } catch { }
                    try { g.Update(); } catch { }
                    try { g.ResumeLayout(false); } catch { }
                    __FastCache.ResumePaint(g, cookie);
                    try { MemGeom.MemoryManager.Instance.TryCollectIncremental(24, _ovTimeBudgetMs); } catch { }
                    return;
                }

                try
                {
                    // The order is waypoint list, then mission, then UI. They share one try block,
                    // so an exception skips the refreshes after it.
                    if (cs.FP_UpdateWaypointList  != null) cs.FP_UpdateWaypointList();
                    if (cs.FP_RefreshMission      != null) cs.FP_RefreshMission();
                    if (cs.FP_RefreshUI           != null) cs.FP_RefreshUI();
                }
                catch { }

                // The overlay is requested after the refreshes, so it draws the data they just
                // rebuilt.
                RequestOverlayCoalesced(fp, cache);
                try { ResetFlightPlannerInteractionState_Fast(fp, preserveAddMode: true); } catch { }

                try { g.Update(); } catch { }
                try { g.ResumeLayout(false); } catch { }
                __FastCache.ResumePaint(g, cookie);
            }
            try { MemGeom.MemoryManager.Instance.TryCollectIncremental(24, _ovTimeBudgetMs); } catch { }
        }

        /// <summary>
        /// Delegates bound to one grid and one planner, so repeated calls avoid MethodInfo.Invoke
        /// and its argument arrays.
        /// </summary>
        private sealed class CallSites
        {
            public DataGridView Grid;
            public object FP;

            public Action<DataGridViewCellEventArgs> Grid_OnCellValueChanged;
            public Action<DataGridViewCellEventArgs> Grid_OnCellEndEdit;
            public Action                            Grid_OnCurrentCellChanged;

            public Action<object, DataGridViewRowsAddedEventArgs> FP_RowsAdded;
            public Action<object, DataGridViewCellEventArgs>      FP_CellValueChanged;
            public Action<object, DataGridViewCellEventArgs>      FP_CellEndEdit;
            public Action<object, EventArgs>                      FP_CurrentCellChanged;

            public Action FP_UpdateWaypointList;
            public Action FP_RefreshMission;
            public Action FP_UpdateMapOverlays;
            public Action FP_RefreshUI;
        }

        /// <summary>
        /// There is a single slot, so switching between grids or planners rebuilds the delegates on
        /// each switch.
        /// </summary>
        private CallSites _csCache;                 // (grid, fp) 作用域的委托快照

        /// <summary>
        /// Returns the cached delegates when both the grid and the planner are the same references.
        /// Otherwise it binds new ones from the reflected methods in cache, which must not be null.
        /// CreateDelegate with throwOnBindFailure false leaves a slot null when the signature does
        /// not fit. An exception stops the filling, and the partly filled set is still cached and
        /// returned.
        /// </summary>
        private CallSites EnsureCallSites(__FastCache.GridCache cache, DataGridView grid, object fp)
        {
            var c = _csCache;
            if (c != null && c.Grid == grid && c.FP == fp) return c;

            c = new CallSites {
                Grid = grid,
                FP   = fp
            };

            try
            {
                if (cache.Grid_OnCellValueChanged != null)
                    c.Grid_OnCellValueChanged = (Action<DataGridViewCellEventArgs>)
                        Delegate.CreateDelegate(typeof(Action<DataGridViewCellEventArgs>),
                                                grid, cache.Grid_OnCellValueChanged, false);

                if (cache.Grid_OnCellEndEdit != null)
                    c.Grid_OnCellEndEdit = (Action<DataGridViewCellEventArgs>)
                        Delegate.CreateDelegate(typeof(Action<DataGridViewCellEventArgs>),
                                                grid, cache.Grid_OnCellEndEdit, false);

                if (cache.Grid_OnCurrentCellChanged != null)
                    c.Grid_OnCurrentCellChanged = (Action)
                        Delegate.CreateDelegate(typeof(Action),
                                                grid, cache.Grid_OnCurrentCellChanged, false);

                if (fp != null)
                {
                    if (cache.FP_RowsAdded != null)
                        c.FP_RowsAdded = (Action<object, DataGridViewRowsAddedEventArgs>)
                            Delegate.CreateDelegate(typeof(Action<object, DataGridViewRowsAddedEventArgs>),
                                                    fp, cache.FP_RowsAdded, false);

                    if (cache.FP_CellValueChanged != null)
                        c.FP_CellValueChanged = (Action<object, DataGridViewCellEventArgs>)
                            Delegate.CreateDelegate(typeof(Action<object, DataGridViewCellEventArgs>),
                                                    fp, cache.FP_CellValueChanged, false);

                    if (cache.FP_CellEndEdit != null)
                        c.FP_CellEndEdit = (Action<object, DataGridViewCellEventArgs>)
                            Delegate.CreateDelegate(typeof(Action<object, DataGridViewCellEventArgs>),
                                                    fp, cache.FP_CellEndEdit, false);

                    if (cache.FP_CurrentCellChanged != null)
                        c.FP_CurrentCellChanged = (Action<object, EventArgs>)
                            Delegate.CreateDelegate(typeof(Action<object, EventArgs>),
                                                    fp, cache.FP_CurrentCellChanged, false);

                    if (cache.FP_UpdateWaypointList != null)
                        c.FP_UpdateWaypointList = (Action)
                            Delegate.CreateDelegate(typeof(Action),
                                                    fp, cache.FP_UpdateWaypointList, false);

                    if (cache.FP_RefreshMission != null)
                        c.FP_RefreshMission = (Action)
                            Delegate.CreateDelegate(typeof(Action),
                                                    fp, cache.FP_RefreshMission, false);

                    if (cache.FP_UpdateMapOverlays != null)
                        c.FP_UpdateMapOverlays = (Action)
                            Delegate.CreateDelegate(typeof(Action),
                                                    fp, cache.FP_UpdateMapOverlays, false);

                    if (cache.FP_RefreshUI != null)
                        c.FP_RefreshUI = (Action)
                            Delegate.CreateDelegate(typeof(Action),
                                                    fp, cache.FP_RefreshUI, false);
                }
            }
            catch { }

            _csCache = c;
            return c;
        }

        /// <summary>
        /// Replays edit events for one row through the bound delegates. The grid's value-changed
        /// for lat and lng, end-edit for lat and current-cell change run first. Then, when there is
        /// a planner, the same events go to its handlers, and the row is invalidated. Unlike the
        /// row wake-up in NudgeRecomputeRow_Core, no RowsAdded is raised.
        /// </summary>
        private static void WakeRow(DataGridView grid, __FastCache.GridCache cache, CallSites cs, object fp, int r)
        {
            if (r < 0) return;
            int rc = 0; try { rc = grid.Rows.Count; } catch { }
            if (r >= rc) return;

            try
            {
                if (cs.Grid_OnCellValueChanged != null)
                {
                    if (cache.LatCol >= 0) cs.Grid_OnCellValueChanged(new DataGridViewCellEventArgs(cache.LatCol, r));
                    if (cache.LngCol >= 0) cs.Grid_OnCellValueChanged(new DataGridViewCellEventArgs(cache.LngCol, r));
                }
                if (cs.Grid_OnCellEndEdit != null && cache.LatCol >= 0)
                    cs.Grid_OnCellEndEdit(new DataGridViewCellEventArgs(cache.LatCol, r));
                if (cs.Grid_OnCurrentCellChanged != null)
                    cs.Grid_OnCurrentCellChanged();
            }
            catch { }

            if (fp != null)
            {
                try
                {
                    if (cs.FP_CellValueChanged != null)
                    {
                        if (cache.LatCol >= 0) cs.FP_CellValueChanged(grid, new DataGridViewCellEventArgs(cache.LatCol, r));
                        if (cache.LngCol >= 0) cs.FP_CellValueChanged(grid, new DataGridViewCellEventArgs(cache.LngCol, r));
                    }
                    if (cs.FP_CellEndEdit != null && cache.LatCol >= 0)
                        cs.FP_CellEndEdit(grid, new DataGridViewCellEventArgs(cache.LatCol, r));
                    if (cs.FP_CurrentCellChanged != null)
                        cs.FP_CurrentCellChanged(grid, EventArgs.Empty);
                }
                catch { }
            }

            try { grid.InvalidateRow(r); } catch { }
        }

        /// <summary>
        /// Returns a running stopwatch, or null when it cannot be created. CoalescedOverlay then
        /// runs every overlay at once.
        /// </summary>
        private static Stopwatch InitSw()
        {
            try { var sw = new Stopwatch(); sw.Start(); return sw; } catch { return null; }
        }

        /// <summary>
        /// Same refresh order as RecomputeCore, with an optional throttled overlay between the
        /// mission and UI refreshes. One try block covers all of it, so an exception skips the
        /// steps after it.
        /// </summary>
        private void RecomputeFast(object fp, __FastCache.GridCache cache, bool requestOverlay)
        {
            if (fp == null || cache == null) return;
            try
            {
                if (cache.FP_UpdateWaypointList != null) cache.FP_UpdateWaypointList.Invoke(fp, null);
                if (cache.FP_RefreshMission     != null) cache.FP_RefreshMission.Invoke(fp, null);
                if (requestOverlay) CoalescedOverlay(fp, cache);
                if (cache.FP_RefreshUI          != null) cache.FP_RefreshUI.Invoke(fp, null);
            }
            catch { }
        }

        /// <summary>
        /// Limits overlay updates to one per cooldown of 40, 90 or 180 ms for fewer than 200, fewer
        /// than 1000 or more rows. Once the cooldown has passed and nothing is pending, it runs at
        /// once and restarts the stopwatch. Otherwise one Windows Forms timer is queued for the
        /// time left. For example, with 500 rows and the last run 30 ms ago, the timer fires in 60
        /// ms. Further requests in the meantime are dropped, since the queued run reads the planner
        /// again.
        /// </summary>
        private void CoalescedOverlay(object fp, __FastCache.GridCache cache)
        {
            if (fp == null || cache == null) return;
            var grid = Grid;
            if (grid == null) return;

            int rows = 0; try { rows = grid.Rows.Count; } catch { }
            int minCooldownMs = rows < 200 ? 40 : rows < 1000 ? 90 : 180;

            if (_overlaySw == null) { TryOverlayOnce(fp, cache); return; }

            lock (_overlayLock)
            {
                long elapsed = _overlaySw.ElapsedMilliseconds;
                if (elapsed >= minCooldownMs && !_overlayPending)
                {
                    _overlaySw.Restart();
                    TryOverlayOnce(fp, cache);
                    return;
                }
                if (_overlayPending) return;

                // At least 1 ms, because a Windows Forms timer interval must be positive.
                int delay = (int)Math.Max(1, minCooldownMs - elapsed);
                _overlayPending = true;

                try
                {
                    var t = new System.Windows.Forms.Timer { Interval = delay };
                    // The timer stops and disposes itself on its first tick, so each deferred
                    // overlay runs once. Pending is cleared and the stopwatch restarted before the
                    // overlay, so the next cooldown counts from this run.
                    t.Tick += (s, e) =>
                    {
                        Timer tt = (Timer)s;
                        try { tt.Stop(); } catch { }
                        try { tt.Dispose(); } catch { }

                        lock (_overlayLock) { _overlayPending = false; _overlaySw.Reset(); _overlaySw.Start(); }

                        try
                        {
                            var fp2 = MainV2.instance?.FlightPlanner;
                            var cache2 = __FastCache.For(Grid, fp2);
                            TryOverlayOnce(fp2, cache2);
                        }
                        catch { }
                    };
                    t.Start();
                }
                catch
                {
                    // If the timer cannot be created, pending is cleared and the overlay runs at
                    // once instead.
                    _overlayPending = false;
                    TryOverlayOnce(fp, cache);
                }
            }
        }

        /// <summary>
        /// Does nothing without a planner, a cache or a resolved overlay method, and swallows any
        /// exception from the call.
        /// </summary>
        private static void TryOverlayOnce(object fp, __FastCache.GridCache cache)
        {
            if (fp == null || cache == null) return;
            try
            {
                if (cache.FP_UpdateMapOverlays != null) cache.FP_UpdateMapOverlays.Invoke(fp, null);
            }
            catch { }
        }

        /// <summary>
        /// Opens a batch on the grid. The returned scope only lowers the nesting count when
        /// disposed, so FlushQuantumProjectionBatch has to be called to refresh and release layout.
        /// </summary>
        public IDisposable BeginQuantumProjectionBatch()
        {
            return __FastCache.BeginBatch(Grid);
        }

        /// <summary>
        /// Flushes the batch with the current planner, then clears interaction state while keeping
        /// add mode. With no planner, FlushBatch skips the planner refreshes but still repaints and
        /// releases layout.
        /// </summary>
        public void FlushQuantumProjectionBatch()
        {
            var g = Grid;
            var fp = MainV2.instance?.FlightPlanner;
            __FastCache.FlushBatch(g, fp);
            try { ResetFlightPlannerInteractionState(fp); } catch { }
        }

        /// <summary>
        /// Keeps add mode by default.
        /// </summary>
        private void ResetFlightPlannerInteractionState(object fp)
        {
            ResetFlightPlannerInteractionState(fp, preserveAddMode: true);
        }

        /// <summary>
        /// Scans the planner's fields on each call. Bool fields with drag, move, pan, select,
        /// editing, mouse-down or hover names are cleared. Add-like bools are cleared only when add
        /// mode is not kept. Int index fields such as "selectedIndex" are set to -1. Outside add
        /// mode the first map-typed field gets CanDragMap, a left drag button and a refresh. For
        /// example, "isMouseDown" is cleared, while "addingWP" stays true during an active
        /// placement.
        /// </summary>
        private void ResetFlightPlannerInteractionState(object fp, bool preserveAddMode)
        {
            if (fp == null) return;
            var FB = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // With preserveAddMode false, addMode is false, so every add-like flag is cleared and
            // map dragging is restored.
            bool addMode = preserveAddMode && IsAddPlacementMode(fp);

            try
            {
                var fields = fp.GetType().GetFields(FB);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo f = fields[i];
                    if (f.FieldType != typeof(bool)) continue;

                    var n = (f.Name ?? "").ToLowerInvariant();
                    bool isMoveDragSel =
                        n.Contains("drag") || n.Contains("move") || n.Contains("pan") ||
                        n.Contains("sel")  || n.Contains("select") || n.Contains("editmode") || n.Contains("editing") ||
                        n.Contains("mousedown") || n.Contains("mouseisdown") || n.Contains("hover");

                    bool isAddLike =
                        n.Contains("add") || n.Contains("placing") || n.Contains("place") ||
                        n.Contains("draw") || n.Contains("create") || n.Contains("insert");

                    // A field that is both move-like and add-like is always cleared through the
                    // first branch, even in add mode.
                    if (isMoveDragSel)
                    {
                        try { f.SetValue(fp, false); } catch { }
                    }
                    else if (isAddLike && !addMode)
                    {
                        try { f.SetValue(fp, false); } catch { }
                    }
                }

                for (int i = 0; i < fields.Length; i++)
                {
                    var f = fields[i];
                    if (f.FieldType != typeof(int)) continue;
                    var n = (f.Name ?? "").ToLowerInvariant();
                    bool isIdx =
                        (n.Contains("drag") || n.Contains("move") || n.Contains("sel")) &&
                        (n.Contains("idx") || n.Contains("index") || n.Contains("num") || n.Contains("id"));
                    if (isIdx) { try { f.SetValue(fp, -1); } catch { } }
                }
            }
            catch { }

            try
            {
                // In add mode the map's drag settings are left untouched. EnsureMapDragState,
                // called by the overlay paths, moves dragging to the right button there.
                if (!addMode)
                {
                    var fields = fp.GetType().GetFields(FB);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        object v = null;
                        try { v = fields[i].GetValue(fp); } catch { }
                        if (v == null) continue;

                        var t = v.GetType();
                        var tn = (t.FullName ?? "").ToLowerInvariant();
                        if (!(tn.Contains("gmap") || tn.Contains("map"))) continue;

                        try
                        {
                            var pCanDrag = t.GetProperty("CanDragMap", FB);
                            if (pCanDrag != null && pCanDrag.CanWrite) pCanDrag.SetValue(v, true, null);
                        }
                        catch { }

                        try
                        {
                            var pBtn = t.GetProperty("DragButton", FB);
                            if (pBtn != null && pBtn.CanWrite) pBtn.SetValue(v, MouseButtons.Left, null);
                        }
                        catch { }

                        try
                        {
                            var m = t.GetMethod("Refresh", FB);
                            if (m != null) m.Invoke(v, null);
                        }
                        catch { }

                        break;
                    }
                }
            }
            catch { }
        }
    }
}
