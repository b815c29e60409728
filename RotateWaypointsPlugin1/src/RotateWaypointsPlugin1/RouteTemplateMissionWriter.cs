/*
 * Appends the points of a route template as plain waypoint rows at the end of the Mission Planner
 * command grid, after first moving Home to the template's home coordinates. The work runs as a
 * transaction. The current Home is captured, Home is written, rows are inserted, then Home and
 * every row are checked twice: once right after insertion and again after the map refresh. Any
 * failure or mismatch removes the rows inserted in this call and puts the captured Home back. The
 * planner's quickadd flag is shared state: it is set during the writes and restored on every path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.GCSViews;
using MissionPlanner.Utilities;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// 把航线模板输出的航点，以普通 WAYPOINT 形式追加到 FlightPlanner 的
    /// Commands 表格末尾：直接操作 flightPlanner.Commands 的 GridView。
    /// </summary>
    internal static class RouteTemplateMissionWriter
    {
        /// <summary>
        /// Forwards unchanged to TryAppendTemplate, so it has exactly the same result, rollback and
        /// error behaviour.
        /// </summary>
        public static bool TryAppendFigureEight(
            FlightPlanner planner,
            FigureEightTemplateBuildResult template,
            out int insertedCount,
            out string error)
        {
            return TryAppendTemplate(planner, template, out insertedCount, out error);
        }

        /// <summary>
        /// Returns true only after Home and each inserted row have passed verification both before
        /// and after writeKML. On false, error holds the reason, insertedCount stays 0, and
        /// inserted rows and Home have been rolled back as far as possible.
        /// </summary>
        public static bool TryAppendTemplate(
            FlightPlanner planner,
            FigureEightTemplateBuildResult template,
            out int insertedCount,
            out string error)
        {
            // The out values are set first so that every early return reports zero rows and a
            // fresh error.
            insertedCount = 0;
            error = null;

            if (planner == null || planner.Commands == null)
            {
                error = "Mission Planner FlightPlanner/Commands 不可用。";
                return false;
            }
            // An empty or null point list is rejected before the grid or Home is touched, so
            // nothing needs rolling back.
            if (template == null || template.GeographicPoints == null || template.GeographicPoints.Count == 0)
            {
                error = "航线模板没有可写入的航点。";
                return false;
            }

            var grid = planner.Commands;
            // Each column is found by keyword inside its normalized name, header and data-property
            // text. The first column in grid order that matches any keyword wins. All four columns
            // are required, because rows are written and verified through them.
            int colLat = FindColumnIndex(grid, new[] { "lat", "纬", "纬度", "latitude" });
            int colLon = FindColumnIndex(grid, new[] { "lng", "lon", "long", "经", "经度", "longitude" });
            int colAlt = FindColumnIndex(grid, new[] { "alt", "高度", "altitude" });
            int colCmd = FindColumnIndex(grid, new[] { "command", "cmd", "命令" });
            if (colLat < 0 || colLon < 0 || colAlt < 0 || colCmd < 0)
            {
                error = "Commands 表格缺少 Command/Lat/Lon/Alt 列。";
                return false;
            }

            // The altitude is read once, and every inserted row gets this same value rather than
            // any per-point altitude. Home altitude comes separately, from the snapshot.
            double defaultAlt = ReadDefaultAltitude(planner);
            // The new-row placeholder is not counted, so appending lands just above it rather than
            // after it.
            int realRowCount = CountRealRows(grid);

            var inserted = new List<InsertedRow>(template.GeographicPoints.Count);

            // The old value is kept so that both the catch block and the finally block can put it
            // back.
            bool oldQuickAdd = planner.quickadd;

            // The snapshot is taken before any change. Without a valid Home there is nothing
            // reliable to restore to, so the method stops before the undo buffer, Home or the grid
            // is touched.
            HomeSnapshot homeSnapshot = CaptureHomeSnapshot(planner);
            if (homeSnapshot == null || !homeSnapshot.HasValidHome)
            {
                error = "无法读取当前Home，不能建立可回滚的航线模板事务。";
                return false;
            }

            try
            {
                // 1. 结束可能的编辑，准备插入
                try { grid.EndEdit(); } catch { }
                // The undo buffer is updated before the first edit, so it holds the mission as it
                // was before the template.
                planner.updateUndoBuffer(true);

                planner.quickadd = true;
                string homeError;
                // Home is written before any row. A failure is thrown into the catch block, so it
                // follows the same rollback path as a row failure.
                if (!TryWriteTemplateHome(planner, template, homeSnapshot, out homeError))
                {
                    throw new InvalidOperationException(homeError ?? "更新H点失败。");
                }

                // The current cell is cleared and layout is suspended while the rows go in.
                // ResumeLayout in finally pairs with this call.
                grid.CurrentCell = null;
                grid.SuspendLayout();

                // For example, with 5 real rows plus the placeholder, the first point goes to
                // index 5, the next to 6, and so on.
                int insertIndex = realRowCount; // 总是追加到表格末尾

                for (int i = 0; i < template.GeographicPoints.Count; i++)
                {
                    RouteTemplateGeoPoint wp = template.GeographicPoints[i];
                    // The index is clamped against a fresh count of real rows on every pass, so it
                    // always stays between 0 and the current real-row count.
                    int safeIdx = ComputeSafeInsertIndex(grid, insertIndex);

                    // 【使用 Grid 原生方式插入】
                    grid.Rows.Insert(safeIdx, 1);
                    DataGridViewRow row = grid.Rows[safeIdx];
                    // A null row, or a row that is the new-row placeholder, means the insert did
                    // not produce an editable waypoint. Throwing sends this case to rollback.
                    if (row == null || row.IsNewRow)
                    {
                        throw new InvalidOperationException("Mission Planner 未创建有效航点行。");
                    }

                    // The template's own text is used only if it parses to exactly the same double
                    // as the point. Otherwise round-trip text is used, so the cell reads back to
                    // the identical value.
                    string latText = SelectCoordinateText(wp.Latitude, wp.PreferredLatitudeText);
                    string lonText = SelectCoordinateText(wp.Longitude, wp.PreferredLongitudeText);

                    // 写 Command
                    ForceWaypointCommand(grid, row, colCmd);

                    // 写参数
                    ClearWaypointParams(grid, row);
                    SafeSetCellValue(row.Cells[colLat], latText);
                    SafeSetCellValue(row.Cells[colLon], lonText);
                    // The round-trip "R" format with invariant culture keeps the decimal point and
                    // full precision whatever the user's locale.
                    SafeSetCellValue(row.Cells[colAlt], defaultAlt.ToString("R", CultureInfo.InvariantCulture));

                    // Both the index and the row object are kept, because rollback removes by
                    // index when the row is still there and by reference otherwise.
                    inserted.Add(new InsertedRow { Index = safeIdx, Row = row });

                    // 保持模板内部的顺序，继续追加。
                    insertIndex = safeIdx + 1;
                }
            }
            catch (Exception ex)
            {
                try { planner.quickadd = oldQuickAdd; } catch { }
                TryRollback(grid, inserted);
                RestoreHomeSnapshot(planner, homeSnapshot);
                TryRefresh(planner);
                error = "写入航线模板失败，已恢复原任务：\r\n" + ex.Message;
                return false;
            }
            finally
            {
                // This runs on success and after the catch block returns alike. It resumes layout
                // and restores quickadd a second time.
                try { grid.ResumeLayout(); } catch { }
                planner.quickadd = oldQuickAdd;
            }

            // First verification. VerifyTemplateHome may rewrite Home once if it drifted. The rows
            // must match the template points one for one, in order, with bit-identical lat/lon. A
            // mismatch rolls back just like an exception.
            if (!VerifyTemplateHome(planner, template, homeSnapshot) || !VerifyInsertedRows(grid, inserted, template.GeographicPoints, colLat, colLon))
            {
                TryRollback(grid, inserted);
                RestoreHomeSnapshot(planner, homeSnapshot);
                TryRefresh(planner);
                error = "Home或模板航点写入校验失败，已恢复原任务。";
                return false;
            }

            // 5. 刷新。不要执行 GMAP2OPT 或任何核心航线转换。
            try
            {
                // Pending cell edits are committed before focus moves, so values still being
                // edited are not lost.
                try { grid.EndEdit(); grid.CommitEdit(DataGridViewDataErrorContexts.Commit); } catch { }

                // Focus goes to the last inserted row. Commands_RowEnter is invoked by hand with
                // that row and the lat column so the planner reacts as if the user had entered it;
                // any error there is ignored.
                if (inserted.Count > 0)
                {
                    int focusIndex = inserted[inserted.Count - 1].Index;
                    if (focusIndex >= 0 && focusIndex < grid.Rows.Count)
                    {
                        grid.ClearSelection();
                        grid.Rows[focusIndex].Selected = true;
                        grid.CurrentCell = grid.Rows[focusIndex].Cells[colLat];
                        try { planner.Commands_RowEnter(null, new DataGridViewCellEventArgs(colLat, focusIndex)); } catch { }
                    }
                }

                // 通过 writeKML 刷新地图。
                planner.writeKML();
                // The refresh can rewrite Home or row values, so both are verified again. A
                // mismatch is thrown into the catch below, which rolls everything back.
                if (!VerifyTemplateHome(planner, template, homeSnapshot) || !VerifyInsertedRows(grid, inserted, template.GeographicPoints, colLat, colLon))
                {
                    throw new InvalidOperationException("刷新后Home或模板航点被Mission Planner改写。");
                }
                grid.Invalidate(true);
            }
            catch (Exception ex)
            {
                TryRollback(grid, inserted);
                RestoreHomeSnapshot(planner, homeSnapshot);
                TryRefresh(planner);
                error = "模板写入后的地图刷新失败，已恢复原任务：\r\n" + ex.Message;
                return false;
            }

            // The count is published only once every check has passed.
            insertedCount = inserted.Count;

            try
            {
                // The undo label follows the template kind. Captured gives
                // "RouteTemplateCaptured". Any other kind that is not FigureEight gives
                // "RouteTemplateScan". FigureEight, or null parameters, gives
                // "RouteTemplateFigureEight". A failure here is ignored and does not change the
                // result.
                CommercialUndoCoordinator.RecordMpNativeStep(
                    template.Parameters != null && template.Parameters.TemplateKind == RouteTemplateKind.Captured
                        ? "RouteTemplateCaptured"
                        : template.Parameters != null && template.Parameters.TemplateKind != RouteTemplateKind.FigureEight
                            ? "RouteTemplateScan"
                            : "RouteTemplateFigureEight");
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Gathers three location objects from the current vehicle state and the text of the three
        /// Home text boxes, each step in its own try, so a partial snapshot is possible.
        /// HasValidHome and the Valid* values are set only when a readable, valid Home with a
        /// usable altitude exists.
        /// </summary>
        private static HomeSnapshot CaptureHomeSnapshot(FlightPlanner planner)
        {
            var snapshot = new HomeSnapshot();
            try
            {
                CurrentState cs = MainV2.comPort != null && MainV2.comPort.MAV != null ? MainV2.comPort.MAV.cs : null;
                if (cs != null)
                {
                    // The objects are stored as they are, and RestoreHomeSnapshot assigns them
                    // back the same way.
                    snapshot.PlannedHome = cs.PlannedHomeLocation;
                    snapshot.Home = cs.HomeLocation;
                    snapshot.Tracker = cs.TrackerLocation;
                }
            }
            catch { }

            try
            {
                snapshot.LatitudeText = planner != null && planner.TXT_homelat != null ? planner.TXT_homelat.Text : null;
                snapshot.LongitudeText = planner != null && planner.TXT_homelng != null ? planner.TXT_homelng.Text : null;
                snapshot.AltitudeText = planner != null && planner.TXT_homealt != null ? planner.TXT_homealt.Text : null;
            }
            catch { }

            PointLatLngAlt current;
            double snapshotAltitude;
            // All four conditions must hold. Home must be readable, its lat/lng must be valid, it
            // must not be an unexplained 0,0, and its altitude must be finite or parseable from
            // the altitude text.
            if (MpHomeSafetyGuard.TryReadCurrentHome(out current) &&
                current != null &&
                MpHomeSafetyGuard.IsValidLatLng(current.Lat, current.Lng) &&
                HasExplicitOrNonSentinelHome(snapshot, current) &&
                TryResolveSnapshotAltitude(current, snapshot.AltitudeText, out snapshotAltitude))
            {
                snapshot.HasValidHome = true;
                snapshot.ValidLatitude = current.Lat;
                snapshot.ValidLongitude = current.Lng;
                snapshot.ValidAltitude = snapshotAltitude;
            }

            return snapshot;
        }

        /// <summary>
        /// Writes the template's home lat/lng while keeping the snapshot's altitude, then verifies
        /// the result. It returns false with an error instead of ever falling back to a zero
        /// altitude.
        /// </summary>
        private static bool TryWriteTemplateHome(
            FlightPlanner planner,
            FigureEightTemplateBuildResult template,
            HomeSnapshot snapshot,
            out string error)
        {
            error = null;
            if (planner == null || template == null || template.Parameters == null)
            {
                error = "Home写入参数为空。";
                return false;
            }

            var p = template.Parameters;
            // A missing snapshot, a snapshot without a valid Home, or a NaN or infinite altitude
            // all abort, since no altitude would be left to write.
            if (snapshot == null || !snapshot.HasValidHome || double.IsNaN(snapshot.ValidAltitude) || double.IsInfinity(snapshot.ValidAltitude))
            {
                // 手工 H 没有合法高度时，禁止写入模板 Home；不能回退 0 米。
                error = "当前Home高度不可用，已取消模板写入，避免向Mission Planner写入0或空高度。";
                return false;
            }
            double homeAltitude = snapshot.ValidAltitude;
            // The canonical text is passed along only when it parses to exactly the same value;
            // otherwise round-trip text is used.
            string latPref = SelectCoordinateText(p.HomeLatitude, p.HomeLatitudeCanonical);
            string lonPref = SelectCoordinateText(p.HomeLongitude, p.HomeLongitudeCanonical);

            // 先直接更新 H 点，再写入航点行。
            if (!MpHomeSafetyGuard.TryWriteHome(p.HomeLatitude, p.HomeLongitude, homeAltitude, 100, latPref, lonPref))
            {
                error = "Mission Planner拒绝写入新的H点。";
                return false;
            }

            // The write is checked at once. VerifyTemplateHome may write Home again once if the
            // first write did not stick.
            if (!VerifyTemplateHome(planner, template, snapshot))
            {
                error = "新的H点写入后未能同步到目标坐标。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// This check is not read-only. If Home is unreadable, invalid, or not bit-equal to the
        /// template home, it writes Home once more and re-reads it. It then makes sure the lat and
        /// lng text boxes parse to the template values, setting them if needed.
        /// </summary>
        private static bool VerifyTemplateHome(FlightPlanner planner, FigureEightTemplateBuildResult template, HomeSnapshot snapshot)
        {
            if (planner == null || template == null || template.Parameters == null)
            {
                return false;
            }

            var p = template.Parameters;
            string latPref = SelectCoordinateText(p.HomeLatitude, p.HomeLatitudeCanonical);
            string lonPref = SelectCoordinateText(p.HomeLongitude, p.HomeLongitudeCanonical);

            PointLatLngAlt current;
            bool haveCurrent = MpHomeSafetyGuard.TryReadCurrentHome(out current) &&
                               current != null &&
                               MpHomeSafetyGuard.IsValidLatLng(current.Lat, current.Lng);
            // When haveCurrent is false, current may be null; TryResolveVerificationAltitude
            // accounts for that through its haveCurrent argument.
            if (!haveCurrent || !SameDoubleCoordinate(current.Lat, p.HomeLatitude) || !SameDoubleCoordinate(current.Lng, p.HomeLongitude))
            {
                double altitude;
                if (!TryResolveVerificationAltitude(planner, current, haveCurrent, snapshot, out altitude))
                {
                    return false;
                }
                if (!MpHomeSafetyGuard.TryWriteHome(p.HomeLatitude, p.HomeLongitude, altitude, 100, latPref, lonPref))
                {
                    return false;
                }
                // After the retry, lat and lng must match exactly; there is no second retry.
                if (!MpHomeSafetyGuard.TryReadCurrentHome(out current) ||
                    current == null ||
                    !SameDoubleCoordinate(current.Lat, p.HomeLatitude) ||
                    !SameDoubleCoordinate(current.Lng, p.HomeLongitude))
                {
                    return false;
                }
            }

            // Because of short-circuiting, the longitude box is not touched if the latitude box
            // could not be made to match.
            return EnsureCoordinateTextBox(planner.TXT_homelat, latPref, p.HomeLatitude) &&
                   EnsureCoordinateTextBox(planner.TXT_homelng, lonPref, p.HomeLongitude);
        }

        /// <summary>
        /// A missing text box counts as success. Otherwise the existing text is tried, then the
        /// preferred text, then round-trip formatting, and each value is read back after it is
        /// assigned rather than assumed.
        /// </summary>
        private static bool EnsureCoordinateTextBox(TextBox textBox, string preferredText, double expectedValue)
        {
            if (textBox == null)
            {
                return true;
            }

            if (CoordinateTextRepresents(textBox.Text, expectedValue))
            {
                return true;
            }

            // For example, with expected 22.5, preferred text "22.5" is kept, but "22.50001" does
            // not parse to 22.5 and is replaced by "22.5".
            string text = (preferredText ?? string.Empty).Trim();
            if (!CoordinateTextRepresents(text, expectedValue))
            {
                text = expectedValue.ToString("R", CultureInfo.InvariantCulture);
            }

            try
            {
                textBox.Text = text;
            }
            catch
            {
                return false;
            }

            if (CoordinateTextRepresents(textBox.Text, expectedValue))
            {
                return true;
            }

            try
            {
                textBox.Text = expectedValue.ToString("R", CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            return CoordinateTextRepresents(textBox.Text, expectedValue);
        }

        /// <summary>
        /// Parsing must succeed and give a bit-identical value; an unparseable or empty text never
        /// matches.
        /// </summary>
        private static bool CoordinateTextRepresents(string text, double expectedValue)
        {
            double parsed;
            return TryParseDouble(text, out parsed) && SameDoubleCoordinate(parsed, expectedValue);
        }

        /// <summary>
        /// Restores Home in three independent, exception-isolated stages. First the saved location
        /// objects are put back. Then, only if neither PlannedHome nor Home could be restored and
        /// the snapshot was valid, Home is rewritten from the saved numbers. Last come the text
        /// boxes.
        /// </summary>
        private static void RestoreHomeSnapshot(FlightPlanner planner, HomeSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            bool homeObjectsRestored = false;
            try
            {
                CurrentState cs = MainV2.comPort != null && MainV2.comPort.MAV != null ? MainV2.comPort.MAV.cs : null;
                if (cs != null)
                {
                    if (snapshot.PlannedHome != null) cs.PlannedHomeLocation = snapshot.PlannedHome;
                    if (snapshot.Home != null) cs.HomeLocation = snapshot.Home;
                    if (snapshot.Tracker != null) cs.TrackerLocation = snapshot.Tracker;
                    // Restoring only the tracker location does not count, so the numeric fallback
                    // below still runs.
                    homeObjectsRestored = snapshot.PlannedHome != null || snapshot.Home != null;
                }
            }
            catch { }

            if (!homeObjectsRestored && snapshot.HasValidHome)
            {
                try
                {
                    MpHomeSafetyGuard.TryWriteHome(
                        snapshot.ValidLatitude,
                        snapshot.ValidLongitude,
                        snapshot.ValidAltitude,
                        100,
                        snapshot.LatitudeText,
                        snapshot.LongitudeText);
                }
                catch { }
            }

            try
            {
                if (planner != null)
                {
                    // Each box gets its original text back when that text matches the saved value;
                    // otherwise it gets the saved number, and it is left as is when there is no
                    // valid saved Home.
                    RestoreCoordinateTextBox(planner.TXT_homelat, snapshot.LatitudeText, snapshot.HasValidHome, snapshot.ValidLatitude);
                    RestoreCoordinateTextBox(planner.TXT_homelng, snapshot.LongitudeText, snapshot.HasValidHome, snapshot.ValidLongitude);
                    RestoreAltitudeTextBox(planner.TXT_homealt, snapshot.AltitudeText, snapshot.HasValidHome, snapshot.ValidAltitude);
                    planner.Invalidate(true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Any valid non-zero coordinate is accepted. An exact 0,0 is accepted only when both Home
        /// text boxes also parse to 0,0. For example, a Home of 0,0 with boxes "0" and "0" passes,
        /// but with empty boxes it is rejected.
        /// </summary>
        private static bool HasExplicitOrNonSentinelHome(HomeSnapshot snapshot, PointLatLngAlt home)
        {
            if (home == null || !MpHomeSafetyGuard.IsValidLatLng(home.Lat, home.Lng))
            {
                return false;
            }

            if (home.Lat != 0.0 || home.Lng != 0.0)
            {
                return true;
            }

            if (snapshot == null)
            {
                return false;
            }

            double latText;
            double lngText;
            return TryParseDouble(snapshot.LatitudeText, out latText) &&
                   TryParseDouble(snapshot.LongitudeText, out lngText) &&
                   SameDoubleCoordinate(latText, home.Lat) &&
                   SameDoubleCoordinate(lngText, home.Lng);
        }

        /// <summary>
        /// A finite Home altitude is taken first. Otherwise the altitude text is parsed as a plain
        /// number, and an empty or unparseable text returns false with altitude 0.
        /// </summary>
        private static bool TryResolveSnapshotAltitude(PointLatLngAlt home, string altitudeText, out double altitude)
        {
            altitude = 0.0;

            if (home != null && !double.IsNaN(home.Alt) && !double.IsInfinity(home.Alt))
            {
                altitude = home.Alt;
                return true;
            }

            return TryParseDouble(altitudeText, out altitude);
        }

        /// <summary>
        /// Altitude sources are tried in order: the current Home's finite altitude, the snapshot's
        /// valid altitude, then the Home altitude box parsed through MpUnitCompatibility. The
        /// method returns false only when none yields a value, so the caller never writes a made-up
        /// altitude.
        /// </summary>
        private static bool TryResolveVerificationAltitude(
            FlightPlanner planner,
            PointLatLngAlt current,
            bool haveCurrent,
            HomeSnapshot snapshot,
            out double altitude)
        {
            altitude = 0.0;

            if (haveCurrent && current != null && !double.IsNaN(current.Alt) && !double.IsInfinity(current.Alt))
            {
                altitude = current.Alt;
                return true;
            }

            if (snapshot != null && snapshot.HasValidHome && !double.IsNaN(snapshot.ValidAltitude) && !double.IsInfinity(snapshot.ValidAltitude))
            {
                altitude = snapshot.ValidAltitude;
                return true;
            }

            try
            {
                if (planner != null && planner.TXT_homealt != null && MpUnitCompatibility.TryParseDisplayAltitudeMeters(planner.TXT_homealt.Text, out altitude))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// The snapshot text is restored only when a valid saved value exists and the text parses
        /// exactly to it. Otherwise the saved value is written in round-trip form, and without a
        /// finite saved value the box is left unchanged.
        /// </summary>
        private static void RestoreCoordinateTextBox(TextBox textBox, string snapshotText, bool hasFallback, double fallbackValue)
        {
            if (textBox == null)
            {
                return;
            }

            string text = snapshotText ?? string.Empty;
            if (hasFallback && CoordinateTextRepresents(text, fallbackValue))
            {
                try { textBox.Text = text; } catch { }
                return;
            }

            if (!hasFallback || double.IsNaN(fallbackValue) || double.IsInfinity(fallbackValue))
            {
                return;
            }

            try { textBox.Text = fallbackValue.ToString("R", CultureInfo.InvariantCulture); } catch { }
        }

        /// <summary>
        /// This works like the coordinate version, but compares in meters through the display-unit
        /// parser with a 1e-9 tolerance. The fallback is written converted to display units.
        /// </summary>
        private static void RestoreAltitudeTextBox(TextBox textBox, string snapshotText, bool hasFallback, double fallbackValue)
        {
            if (textBox == null)
            {
                return;
            }

            double snapshotAltitude;
            if (hasFallback &&
                MpUnitCompatibility.TryParseDisplayAltitudeMeters(snapshotText, out snapshotAltitude) &&
                Math.Abs(snapshotAltitude - fallbackValue) <= 1e-9)
            {
                try { textBox.Text = snapshotText; } catch { }
                return;
            }

            if (!hasFallback || double.IsNaN(fallbackValue) || double.IsInfinity(fallbackValue))
            {
                return;
            }

            try { textBox.Text = MpUnitCompatibility.AltitudeMetersToDisplay(fallbackValue).ToString("R", CultureInfo.InvariantCulture); } catch { }
        }

        /// <summary>
        /// Holds the state captured before the template is written. The Valid* fields carry meaning
        /// only when HasValidHome is true.
        /// </summary>
        private sealed class HomeSnapshot
        {
            public PointLatLngAlt PlannedHome;
            public PointLatLngAlt Home;
            public PointLatLngAlt Tracker;
            public string LatitudeText;
            public string LongitudeText;
            public string AltitudeText;
            public bool HasValidHome;
            public double ValidLatitude;
            public double ValidLongitude;
            public double ValidAltitude;
        }

        #region Helpers

        /// <summary>
        /// A missing box, unparseable text or a negative value all give the fallback. For example,
        /// "45" gives 45 and "-5" gives 100. The number is used as read, with no unit conversion.
        /// </summary>
        public static double ReadDefaultAltitude(FlightPlanner planner)
        {
            string text = null;
            try
            {
                if (planner != null && planner.TXT_DefaultAlt != null)
                {
                    text = planner.TXT_DefaultAlt.Text;
                }
            }
            catch { }

            double alt;
            if (TryParseDouble(text, out alt) && alt >= 0)
            {
                return alt;
            }
            return 100.0; // 兜底默认 100m
        }

        /// <summary>
        /// Pairs inserted[i] with expected[i], so both the counts and the order must match. Each
        /// row is looked up by its recorded index, must not be the placeholder, and must hold
        /// lat/lon cell values that parse to bit-identical coordinates. Command and altitude are
        /// not checked.
        /// </summary>
        private static bool VerifyInsertedRows(
            DataGridView grid,
            IList<InsertedRow> inserted,
            IList<RouteTemplateGeoPoint> expected,
            int colLat,
            int colLon)
        {
            if (grid == null || inserted == null || expected == null || inserted.Count != expected.Count)
            {
                return false;
            }

            for (int i = 0; i < inserted.Count; i++)
            {
                InsertedRow insertedRow = inserted[i];
                if (insertedRow == null || insertedRow.Index < 0 || insertedRow.Index >= grid.Rows.Count)
                {
                    return false;
                }

                DataGridViewRow row = grid.Rows[insertedRow.Index];
                if (row == null || row.IsNewRow)
                {
                    return false;
                }

                double actualLat;
                double actualLon;
                if (!TryParseDouble(Convert.ToString(row.Cells[colLat].Value, CultureInfo.InvariantCulture), out actualLat) ||
                    !TryParseDouble(Convert.ToString(row.Cells[colLon].Value, CultureInfo.InvariantCulture), out actualLon))
                {
                    return false;
                }

                RouteTemplateGeoPoint wp = expected[i];
                if (!SameDoubleCoordinate(actualLat, wp.Latitude) || !SameDoubleCoordinate(actualLon, wp.Longitude))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Trimmed preferred text wins only if it parses to exactly the value. Next comes the
        /// conversion service's round-trip text, and last the "R" invariant format. Whatever is
        /// returned is meant to parse back to the same double.
        /// </summary>
        private static string SelectCoordinateText(double value, string preferred)
        {
            string trimmed = (preferred ?? string.Empty).Trim();
            double parsed;
            if (trimmed.Length > 0 && TryParseDouble(trimmed, out parsed) && SameDoubleCoordinate(parsed, value))
            {
                return trimmed;
            }

            string roundTrip;
            double roundTripValue;
            if (CoordinateConversionService.TryCreateRoundTripCoordinateWriteValue(value, out roundTripValue, out roundTrip))
            {
                return roundTrip;
            }

            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Equality is by bit pattern, so even a one-ulp difference such as 1.0 versus
        /// 1.0000000000000002 fails. The zero check lets -0 and +0 count as equal despite their
        /// different bits.
        /// </summary>
        private static bool SameDoubleCoordinate(double a, double b)
        {
            // 允许 -0 与 0 的差异。
            if (a == 0.0 && b == 0.0) return true;
            return BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);
        }

        /// <summary>
        /// Rows flagged IsNewRow, and null entries, are skipped, so the result is the number of
        /// real mission rows.
        /// </summary>
        private static int CountRealRows(DataGridView grid)
        {
            if (grid == null) return 0;
            int count = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row == null || row.IsNewRow) continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// The requested index is clamped to the range from 0 to the real-row count. For example,
        /// with 5 real rows, 7 becomes 5 and -1 becomes 0.
        /// </summary>
        private static int ComputeSafeInsertIndex(DataGridView grid, int requested)
        {
            int count = CountRealRows(grid);
            if (requested < 0) return 0;
            if (requested > count) return count;
            return requested;
        }

        /// <summary>
        /// A missing or out-of-range command column leaves the cell untouched. Otherwise the
        /// candidates are tried in order: the number 16, the string "16", then the three textual
        /// names. The first one the cell accepts is kept.
        /// </summary>
        private static void ForceWaypointCommand(DataGridView grid, DataGridViewRow row, int commandColumn)
        {
            if (row == null || commandColumn < 0 || commandColumn >= row.Cells.Count) return;

            SafeSetCellValue(
                row.Cells[commandColumn],
                16,
                "16",
                "WAYPOINT",
                "NAV_WAYPOINT",
                "MAV_CMD_NAV_WAYPOINT");
        }

        /// <summary>
        /// Any of the four param columns that cannot be found is skipped without error.
        /// </summary>
        private static void ClearWaypointParams(DataGridView grid, DataGridViewRow row)
        {
            SetParam(grid, row, new[] { "p1", "param1" }, "0");
            SetParam(grid, row, new[] { "p2", "param2" }, "0");
            SetParam(grid, row, new[] { "p3", "param3" }, "0");
            SetParam(grid, row, new[] { "p4", "param4" }, "0");
        }

        private static void SetParam(DataGridView grid, DataGridViewRow row, string[] names, string value)
        {
            int idx = FindColumnIndex(grid, names);
            if (row == null || idx < 0 || idx >= row.Cells.Count) return;
            SafeSetCellValue(row.Cells[idx], value);
        }

        // 安全地批量赋值。任何会触发 DataGridView 抛异常的赋值都被吞掉（不让单格失败导致整体插入失败）。
        private static bool SafeSetCellValue(DataGridViewCell cell, params object[] values)
        {
            if (cell == null || values == null || values.Length == 0) return false;

            // For combo-box cells, each candidate is first matched to an existing list item and
            // that item is assigned. If nothing matches or each assignment throws, the raw
            // candidates are tried next. The method returns false only when every assignment
            // fails.
            var combo = cell as DataGridViewComboBoxCell;
            if (combo != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    object matched;
                    if (!TryMatchComboItem(combo, values[i], out matched)) continue;
                    try
                    {
                        cell.Value = matched;
                        return true;
                    }
                    catch
                    {
                    }
                }
            }

            for (int i = 0; i < values.Length; i++)
            {
                try
                {
                    cell.Value = values[i];
                    return true;
                }
                catch
                {
                    // 继续尝试下一个候选值
                }
            }
            return false;
        }

        /// <summary>
        /// An item matches when its normalized text equals the candidate ignoring case. It also
        /// matches when the candidate is "16", or contains "waypoint", and the item contains
        /// "waypoint". The first item in list order wins: with items TAKEOFF, WAYPOINT,
        /// SPLINE_WAYPOINT, "16" selects WAYPOINT, but a waypoint-named item listed earlier would
        /// win instead.
        /// </summary>
        private static bool TryMatchComboItem(DataGridViewComboBoxCell cell, object candidate, out object matched)
        {
            matched = null;
            if (cell == null || candidate == null) return false;

            string raw = Convert.ToString(candidate, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(raw)) return false;

            for (int i = 0; i < cell.Items.Count; i++)
            {
                object item = cell.Items[i];
                string itemText = item == null ? null : item.ToString();
                if (string.IsNullOrWhiteSpace(itemText)) continue;

                string normalizedItem = NormalizeIdentifier(itemText);
                // Empty or whitespace item texts are skipped, so a blank item can never be chosen.
                string normalizedRaw = NormalizeIdentifier(raw);
                if (string.Equals(normalizedItem, normalizedRaw, StringComparison.OrdinalIgnoreCase) ||
                    (normalizedRaw == "16" && normalizedItem.IndexOf("waypoint", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (normalizedRaw.IndexOf("waypoint", StringComparison.OrdinalIgnoreCase) >= 0 && normalizedItem.IndexOf("waypoint", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    matched = item;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Name, HeaderText and DataPropertyName are joined and normalized, and each keyword is
        /// matched as a substring. Columns are scanned in grid order, so a column earlier in the
        /// grid that happens to contain a keyword is returned before a later, closer match. The
        /// result is -1 when nothing matches.
        /// </summary>
        private static int FindColumnIndex(DataGridView grid, string[] keywords)
        {
            if (grid == null || keywords == null) return -1;
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                DataGridViewColumn c = grid.Columns[i];
                string normalized = NormalizeIdentifier((c.Name ?? string.Empty) + " " + (c.HeaderText ?? string.Empty) + " " + (c.DataPropertyName ?? string.Empty));
                for (int k = 0; k < keywords.Length; k++)
                {
                    string keyword = NormalizeIdentifier(keywords[k]);
                    if (keyword.Length == 0) continue;
                    if (normalized.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Lower-cases with the invariant culture, then keeps only letters, digits and any
        /// character at or above U+4E00, dropping spaces, underscores and punctuation. For example,
        /// "MAV_CMD_NAV_WAYPOINT" becomes "mavcmdnavwaypoint".
        /// </summary>
        private static string NormalizeIdentifier(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            char[] chars = text.ToLowerInvariant().ToCharArray();
            var kept = new List<char>(chars.Length);
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (char.IsLetterOrDigit(c) || (c >= '\u4E00'))
                {
                    kept.Add(c);
                }
            }
            return new string(kept.ToArray());
        }

        /// <summary>
        /// Trims the text, replaces a full-width comma with '.', then tries invariant culture
        /// followed by the current culture. NaN and infinity are rejected on both tries. For
        /// example, "22，5" parses as 22.5, and null or empty text gives false.
        /// </summary>
        private static bool TryParseDouble(string text, out double value)
        {
            value = 0.0;
            string normalized = (text ?? string.Empty).Trim().Replace('，', '.');
            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                if (!double.IsNaN(value) && !double.IsInfinity(value))
                {
                    return true;
                }
            }
            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            return false;
        }

        /// <summary>
        /// Records where a row was inserted and the row object itself, so rollback can still find
        /// it if indices have shifted.
        /// </summary>
        private sealed class InsertedRow
        {
            public int Index;
            public DataGridViewRow Row;
        }

        /// <summary>
        /// Rows are removed from the highest index down. For example, rows at 5, 6 and 7 go as 7,
        /// 6, 5, so earlier removals do not shift the indices still to be removed.
        /// </summary>
        private static void TryRollback(DataGridView grid, IList<InsertedRow> inserted)
        {
            if (grid == null || inserted == null) return;
            // 倒序回滚：从上到下插入的，反序删除才能保证下标不错位。
            foreach (InsertedRow item in inserted.OrderByDescending(x => x.Index))
            {
                try
                {
                    if (item == null) continue;
                    // Removal by index happens only when the row at that index is the very same
                    // object. Otherwise the row is removed by reference, and only if it still
                    // belongs to this grid.
                    if (item.Index >= 0 && item.Index < grid.Rows.Count && grid.Rows[item.Index] == item.Row)
                    {
                        grid.Rows.RemoveAt(item.Index);
                        continue;
                    }

                    if (item.Row != null && item.Row.DataGridView == grid)
                    {
                        grid.Rows.Remove(item.Row);
                    }
                }
                catch
                {
                    // 回滚时最大努力
                }
            }
        }

        /// <summary>
        /// Redraws the map after a rollback. Any exception is swallowed so that a failing refresh
        /// cannot hide the original error message.
        /// </summary>
        private static void TryRefresh(FlightPlanner planner)
        {
            try
            {
                if (planner != null)
                {
                    // writeKML 会刷新地图 marker、轨迹和 WP 序号。
                    planner.writeKML();
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
