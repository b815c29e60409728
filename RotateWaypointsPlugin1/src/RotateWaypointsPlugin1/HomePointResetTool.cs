/*
 * Moves the mission's home point (H) in Mission Planner's flight planner in three ways: onto a
 * chosen waypoint, to typed coordinates, or to a spot at a given distance and angle from a
 * waypoint. Each public method logs its start and checks its input. On the first failure it shows
 * a dialog owned by `owner` and returns false. The two waypoint-based methods read the flight-plan
 * grid into a `WaypointNativeBuffer` snapshot and search it by Index. Before any write,
 * `TryRecordMpNativeUndoCheckpoint` runs, and writes go through `TrySetHomeLocation`. A successful
 * write is followed by a lightweight redraw of the flight planner and the main window.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.GCSViews;
using MissionPlanner.Utilities;
using RotateWaypointsPlugin.NativeSync;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Has no fields. Each call reads the current home and grid again, so results follow the UI
    /// state at the moment of the call.
    /// </summary>
    internal static class HomePointResetTool
    {
        /// <summary>
        /// Moves home to the latitude, longitude and altitude of the first non-home snapshot entry
        /// whose Index equals `waypointIndex1Based`. It matches on the Index field, not on the
        /// position in the array. It returns true only after the home write succeeds.
        /// </summary>
        public static bool SetHomeFromWaypointIndex(int waypointIndex1Based,
                                                    int decimals,
                                                    IWin32Window owner,
                                                    Label statusLabel)
        {
            SaBinaryBlackBoxLog.Record("HomeTool", "SetHomeFromWaypointIndex.Begin", SaBinaryBlackBoxLog.Level.Info, "waypointIndex", waypointIndex1Based, "decimals", decimals);
            // A null owner falls back to the main window, so every dialog below still has a
            // parent.
            if (owner == null) owner = MainV2.instance;

            // Zero and negative numbers are refused before the grid is touched, because waypoint
            // numbers start at 1.
            if (waypointIndex1Based <= 0)
            {
                MessageBox.Show(owner, "航点序号必须为大于 0 的整数。", "起飞点设置失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Clamps `decimals` into 0..12. For example, -3 becomes 0 and 15 becomes 12. The
            // clamped value is what the home writer receives.
            if (decimals < 0) decimals = 0;
            if (decimals > 12) decimals = 12;
            int uiDec = decimals;

            // 1) 定位 Grid（只为了从 UI 同步當前任務狀態到 native buffer）
            DataGridView grid;
            // Without the grid there is nothing to sync from, so the call stops before home is
            // read or written.
            if (!TryGetFlightPlannerGrid(out grid))
            {
                MessageBox.Show(owner, "无法定位到 FlightPlanner 航点列表，无法设置起飞点。", "起飞点设置失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            WaypointNativeBuffer.NativeHeader header;
            WaypointNativeBuffer.NativeWaypoint[] managed;

            try
            {
                // H 点有效时传入当前 H 点坐标，否则传 null
                double? placeholderLat = null, placeholderLon = null, placeholderAlt = null;
                double tmpLat, tmpLon, tmpAlt;
                // Only a home that reads back with in-range coordinates is passed on as
                // placeholder values. Otherwise all three placeholders stay null.
                if (TryReadHome(out tmpLat, out tmpLon, out tmpAlt))
                {
                    placeholderLat = tmpLat;
                    placeholderLon = tmpLon;
                    placeholderAlt = tmpAlt;
                }

                // The using block disposes the buffer once `GetManagedSnapshot` has filled
                // `header` and `managed`. Only those two outputs are used afterwards.
                using (var nativeSync = new WaypointNativeBuffer())
                {
                    // Passes zeros for the four numeric arguments, then the current home
                    // coordinates or nulls.
                    nativeSync.SyncFromGrid(grid,
                                            0, 0, 0, 0,
                                            placeholderLat,
                                            placeholderLon,
                                            placeholderAlt);
                    nativeSync.GetManagedSnapshot(out header, out managed);
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading home, syncing or taking the snapshot lands here, so a
                // failed sync never reaches the undo checkpoint or the write.
                MessageBox.Show(owner, "从任务列表同步数据失败：\r\n" + ex.Message, "起飞点设置失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // A null or empty snapshot has no waypoint to copy, so the call returns before
            // searching.
            if (managed == null || managed.Length == 0)
            {
                MessageBox.Show(owner, "当前任务中没有任何航点，无法设置起飞点。", "起飞点设置失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // 2) 按 Index == waypointIndex1Based 查找
            bool found = false;
            double targetLat = 0.0, targetLon = 0.0, targetAlt = 0.0;

            // Linear scan that takes the first non-home entry with a matching Index. If that
            // entry's coordinates are NaN, infinite or out of range, the loop breaks, so a later
            // entry with the same Index is never tried and `found` stays false.
            for (int i = 0; i < managed.Length; i++)
            {
                var w = managed[i];
                // Home entries are skipped even when their Index matches, so the home row can
                // never be picked as its own target.
                if (w.IsHome != 0)
                    continue;

                if (w.Index != waypointIndex1Based)
                    continue;

                if (!IsValidLatLng(w.Lat, w.Lng))
                    break;

                targetLat = w.Lat;
                targetLon = w.Lng;
                targetAlt = w.Alt;
                found = true;
                break;
            }

            // One message covers both cases: no entry with that Index, and a matching entry with
            // unusable coordinates.
            if (!found)
            {
                MessageBox.Show(owner,
                                "在任务列表中找不到指定序号的航点，或该航点经纬度无效。",
                                "起飞点设置失败",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return false;
            }

            // 3) 不与 MissionPlanner 原生撤回互相重放：本工具只在写入前给原生撤回栈拍一张快照，
            // 并把更新后的历史同步给商用撤回；任何失败或 cancel 都在写入前返回。
            if (!TryRecordMpNativeUndoCheckpoint(owner, "起飞点设置失败"))
                return false;

            // The waypoint's altitude is written with the clamped decimals. If the write fails,
            // the call returns false after the undo checkpoint has already been recorded, and
            // nothing here removes it.
            if (!TrySetHomeLocation(targetLat, targetLon, targetAlt, uiDec))
            {
                MessageBox.Show(owner, "写入起飞点位置失败。", "起飞点设置失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The redraw runs only after a successful write, so the map shows the new home
            // position.
            RefreshFlightPlannerLightweight();

            // Setting the status text is best-effort. An exception from the label is swallowed, so
            // it cannot turn a completed write into a failure.
            if (statusLabel != null)
            {
                try
                {
                    statusLabel.Text = string.Format(CultureInfo.InvariantCulture, "已将起飞点 H 移至：航点 {0}（{1:F7}, {2:F7}）", waypointIndex1Based, targetLat, targetLon);
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Sets home from typed coordinates, and either one may be omitted. A missing coordinate is
        /// taken from the current home. Altitude keeps the current home altitude, or 0 when home is
        /// invalid. The method also returns true when the target matches the current home.
        /// </summary>
        public static bool SetHomeFromCoordinates(double? latitude,
                                                  double? longitude,
                                                  int decimals,
                                                  IWin32Window owner,
                                                  Label statusLabel)
        {
            SaBinaryBlackBoxLog.Record("HomeTool", "SetHomeFromCoordinates.Begin", SaBinaryBlackBoxLog.Level.Info, "hasLatitude", latitude.HasValue, "hasLongitude", longitude.HasValue, "decimals", decimals);
            if (owner == null) owner = MainV2.instance;

            // At least one coordinate is required. Each one supplied must be finite and inside its
            // range before the current home is read.
            if (!latitude.HasValue && !longitude.HasValue)
            {
                MessageBox.Show(owner, "请至少输入一个 H 点坐标（纬度或经度）。", "起飞点设置失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (latitude.HasValue && !IsValidLatitudeOnly(latitude.Value))
            {
                MessageBox.Show(owner, "纬度坐标无效，必须是 -90 到 90 之间的有限数值。", "起飞点设置失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (longitude.HasValue && !IsValidLongitudeOnly(longitude.Value))
            {
                MessageBox.Show(owner, "经度坐标无效，必须是 -180 到 180 之间的有限数值。", "起飞点设置失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (decimals < 0) decimals = 0;
            if (decimals > 12) decimals = 12;
            int uiDec = decimals;

            double curLat = 0.0, curLon = 0.0, curAlt = 0.0;
            // `hasValidHome` controls three later steps: filling in a missing coordinate, the
            // altitude kept, and the unchanged check.
            bool hasValidHome = TryReadHome(out curLat, out curLon, out curAlt);

            // 用户只输入一个值的时候，另一个维度保持为当前 Home 坐标不变。
            if (!latitude.HasValue || !longitude.HasValue)
            {
                // Partial input needs a valid home to supply the other coordinate. For example, a
                // latitude alone with no valid home is refused here.
                if (!hasValidHome)
                {
                    MessageBox.Show(owner,
                                    "当前 H 点坐标无效，无法在只输入单个坐标时保持另一个坐标不变。\r\n请同时输入纬度和经度后再设置。",
                                    "起飞点设置失败",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                    return false;
                }
            }

            // Example: with latitude 30.5 given, longitude omitted and home at (30.1, 120.2), the
            // target becomes (30.5, 120.2).
            double targetLat = latitude.HasValue ? latitude.Value : curLat;
            double targetLon = longitude.HasValue ? longitude.Value : curLon;
            // The altitude is never taken from the input. It comes from the current home, or is 0
            // when there is no valid home.
            double altKeep = hasValidHome ? curAlt : 0.0;

            // 防呆：按 WGS84 物理边界夹取经纬度
            if (targetLat > 90.0) targetLat = 90.0;
            if (targetLat < -90.0) targetLat = -90.0;
            if (targetLon > 180.0) targetLon = 180.0;
            if (targetLon < -180.0) targetLon = -180.0;

            // Final check on the combined pair, which also covers a coordinate copied from home.
            if (!IsValidLatLng(targetLat, targetLon))
            {
                MessageBox.Show(owner,
                                "目标 H 点坐标无效，或被安全保护层拒绝写入（禁止 NaN/Infinity/0,0/越界坐标）。",
                                "起飞点设置失败",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return false;
            }

            // 未变化则直接提示；比较精度和用户请求显示的小数位一致
            double delta = Math.Pow(10.0, -Math.Max(0, uiDec));
            // The tolerance is 10^-decimals with a floor of 1e-9. For example, decimals 7 gives
            // 1e-7, decimals 0 gives a full degree, and decimals 12 gives 1e-12, which is raised
            // to 1e-9.
            if (delta < 1e-9) delta = 1e-9;
            // With no valid home there is nothing to compare against, so a write always follows.
            // An unchanged target returns true without recording an undo checkpoint or writing.
            if (hasValidHome
                && Math.Abs(curLat - targetLat) <= delta
                && Math.Abs(curLon - targetLon) <= delta)
            {
                MessageBox.Show(owner,
                                string.Format(CultureInfo.InvariantCulture,
                                              "H 点坐标未变化。\r\n当前坐标：({0:F7}, {1:F7})",
                                              curLat, curLon),
                                "提示",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                return true;
            }

            // 只在写入前给 MP 原生撤回栈拍快照，并把快照和后续商用撤回重新按时间顺序排队。
            if (!TryRecordMpNativeUndoCheckpoint(owner, "起飞点设置失败"))
                return false;

            // The write uses `altKeep`, so this path only changes latitude and longitude.
            if (!TrySetHomeLocation(targetLat, targetLon, altKeep, uiDec))
            {
                MessageBox.Show(owner, "写入起飞点坐标失败。", "起飞点设置失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            RefreshFlightPlannerLightweight();

            // Unlike the waypoint method, this path shows a success dialog in addition to updating
            // the status label.
            MessageBox.Show(owner,
                            string.Format(CultureInfo.InvariantCulture,
                                          "已按坐标设置 H 点。\r\n目标坐标：({0:F7}, {1:F7})\r\n高度保持：{2:F1} m",
                                          targetLat, targetLon, altKeep),
                            "成功",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);

            if (statusLabel != null)
            {
                try
                {
                    statusLabel.Text = string.Format(CultureInfo.InvariantCulture,
                                                     "已按坐标设置 H 点：({0:F7}, {1:F7})",
                                                     targetLat, targetLon);
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Places home `distanceMeters` from a chosen waypoint in the direction `angleDegrees`,
        /// through a closed-loop write and read-back. Every write uses the waypoint's altitude. The
        /// method returns true whenever the loop finishes without throwing, even if it did not
        /// converge; that case is reported only in a dialog.
        /// </summary>
        public static bool MoveHomeRelativeFromWaypointIndex(int waypointIndex1Based,
                                                             double distanceMeters,
                                                             double angleDegrees,
                                                             int decimals,
                                                             IWin32Window owner,
                                                             Label statusLabel)
        {
            SaBinaryBlackBoxLog.Record("HomeTool", "MoveHomeRelativeFromWaypointIndex.Begin", SaBinaryBlackBoxLog.Level.Info, "waypointIndex", waypointIndex1Based, "distanceMeters", distanceMeters, "angleDegrees", angleDegrees, "decimals", decimals);
            if (owner == null) owner = MainV2.instance;

            if (waypointIndex1Based <= 0)
            {
                MessageBox.Show(owner, "航点序号必须为大于 0 的整数。", "起飞点相对移动失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // The check is written as a negated comparison so NaN is refused too, because NaN >= 0
            // is false. Zero is allowed.
            if (!(distanceMeters >= 0.0))
            {
                MessageBox.Show(owner, "距离无效，请输入大于等于 0 的数值。", "起飞点相对移动失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (decimals < 0) decimals = 0;
            if (decimals > 12) decimals = 12;
            int uiDec = decimals;

            DataGridView grid;
            if (!TryGetFlightPlannerGrid(out grid))
            {
                MessageBox.Show(owner, "无法定位到 FlightPlanner 航点列表，无法修改起飞点位置。", "起飞点相对移动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            WaypointNativeBuffer.NativeHeader header;
            WaypointNativeBuffer.NativeWaypoint[] managed;

            try
            {
                double? placeholderLat = null, placeholderLon = null, placeholderAlt = null;
                double tmpLat, tmpLon, tmpAlt;
                if (TryReadHome(out tmpLat, out tmpLon, out tmpAlt))
                {
                    placeholderLat = tmpLat;
                    placeholderLon = tmpLon;
                    placeholderAlt = tmpAlt;
                }

                using (var nativeSync = new WaypointNativeBuffer())
                {
                    nativeSync.SyncFromGrid(grid,
                                            0, 0, 0, 0,
                                            placeholderLat,
                                            placeholderLon,
                                            placeholderAlt);
                    nativeSync.GetManagedSnapshot(out header, out managed);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "从任务列表同步数据失败：\r\n" + ex.Message, "起飞点相对移动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (managed == null || managed.Length == 0)
            {
                MessageBox.Show(owner, "当前任务中没有任何航点，无法修改起飞点位置。", "起飞点相对移动失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            bool found = false;
            double targetLat = 0.0, targetLon = 0.0, baseAlt = 0.0;
            // Same first-match search as in `SetHomeFromWaypointIndex`. `baseAlt` becomes the
            // altitude passed with every home write in the loop.
            for (int i = 0; i < managed.Length; i++)
            {
                var w = managed[i];
                if (w.IsHome != 0) continue;
                if (w.Index != waypointIndex1Based) continue;
                if (!IsValidLatLng(w.Lat, w.Lng)) break;
                targetLat = w.Lat;
                targetLon = w.Lng;
                baseAlt = w.Alt;
                found = true;
                break;
            }
            if (!found)
            {
                MessageBox.Show(owner, "在任务列表中找不到指定序号的航点，或该航点经纬度无效。", "起飞点相对移动失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // 将角度折叠到 [0, 360)。
            double relAngle = angleDegrees % 360.0;
            // C#'s % operator keeps the sign of the dividend. So -90 stays -90 and is shifted to
            // 270, while 725 becomes 5.
            if (relAngle < 0) relAngle += 360.0;
            double a = relAngle;

            // This check runs before the undo checkpoint, so a missing flight planner ends the
            // call before any undo state is recorded.
            if (FlightPlanner.instance == null)
            {
                MessageBox.Show(owner, "无法访问 Mission Planner 的 Flight Plan 界面。", "起飞点相对移动失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // 不与 MP 原生撤回互相重放：在写入前拍快照。
            if (!TryRecordMpNativeUndoCheckpoint(owner, "起飞点相对移动失败"))
                return false;

            // 快照创建后再开始闭环写入，保证任一坐标写回异常都停止，不留下多阶段写入。
            bool okFinal;
            (double Lat, double Lng) finalLatLng;
            double finalErrAbs;

            try
            {
                // `ClosedLoopInsert` receives the waypoint position, the folded angle, the
                // distance, a write callback and a read-back callback. Its return value and out
                // values feed the result dialog, and any exception goes to the catch below.
                okFinal = GroundStationComp.ClosedLoopInsert(
                    targetLat,
                    targetLon,
                    a,
                    distanceMeters,
                    (pt) =>
                    {
                        // The write callback turns any exception into false instead of letting it
                        // escape.
                        try
                        {
                            // H 点写回使用与“设置起飞点”完全一致的链路。
                            return TrySetHomeLocation(pt.Item1, pt.Item2, baseAlt, uiDec);
                        }
                        catch
                        {
                            return false;
                        }
                    },
                    () =>
                    {
                        // The read-back returns the current home pair, or (NaN, NaN) when home
                        // cannot be read or is out of range.
                        double curH_lat, curH_lon, curH_alt;
                        if (TryReadHome(out curH_lat, out curH_lon, out curH_alt)
                            && IsValidLatLng(curH_lat, curH_lon))
                        {
                            return (curH_lat, curH_lon);
                        }
                        return (double.NaN, double.NaN);
                    },
                    out finalLatLng,
                    out finalErrAbs);
            }
            catch (Exception ex)
            {
                // This is reached after the undo checkpoint has been recorded. The call returns
                // false, and no redraw or status update follows.
                MessageBox.Show(owner, "起飞点闭环计算失败：\r\n" + ex.Message, "起飞点相对移动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // 向用户提示实际误差。
            if (!okFinal)
            {
                // A loop that did not converge still ends with true. The dialog shows the absolute
                // remaining error together with the final coordinates it reported.
                MessageBox.Show(owner,
                                string.Format(CultureInfo.InvariantCulture,
                                              "已写入新的起飞点（闭环未完全收敛，剩余误差 {0:F3} m）。\r\n最终坐标：({1:F7}, {2:F7})",
                                              Math.Abs(finalErrAbs),
                                              finalLatLng.Lat,
                                              finalLatLng.Lng),
                                "提示",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
            }
            else
            {
                // On convergence the dialog shows the waypoint number and the final coordinates
                // reported by the loop.
                MessageBox.Show(owner,
                                string.Format(CultureInfo.InvariantCulture,
                                              "已将起飞点移动至：航点 {0} 的相对位置。\r\n最终坐标：({1:F7}, {2:F7})  误差≤2cm",
                                              waypointIndex1Based,
                                              finalLatLng.Lat,
                                              finalLatLng.Lng),
                                "成功",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
            }

            if (statusLabel != null)
            {
                try
                {
                    // The status line shows the requested distance and the folded angle, not the
                    // measured final position.
                    statusLabel.Text = string.Format(CultureInfo.InvariantCulture,
                                                     "已将起飞点 H 相对于航点 {0} 移动：距离 {1:F1} m，角度 {2:F1}°",
                                                     waypointIndex1Based,
                                                     distanceMeters,
                                                     a);
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Takes a snapshot of Mission Planner's own undo buffer, then registers a "HomeReset" step
        /// with the commercial undo coordinator. Any exception, or a missing flight planner, shows
        /// a dialog with the caller's caption and returns false. Every caller then returns before
        /// writing home.
        /// </summary>
        private static bool TryRecordMpNativeUndoCheckpoint(IWin32Window owner, string caption)
        {
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                if (fp == null)
                {
                    MessageBox.Show(owner,
                                    "无法访问 Mission Planner 的 FlightPlanner，不能安全记录原生撤回快照。",
                                    caption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    return false;
                }

                // The native snapshot comes first, so the step recorded next always follows a
                // snapshot that was taken. If the snapshot throws, no step is recorded.
                fp.updateUndoBuffer(true);
                CommercialUndoCoordinator.RecordMpNativeStep("HomeReset");
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner,
                                "记录 Mission Planner 原生撤回快照失败，已取消本次起飞点修改，避免撤回栈不一致。\r\n" + ex.Message,
                                caption,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Best-effort redraw. Each stage has its own try block, so a failure in KML writing or in
        /// the flight-planner repaint does not skip the main-window repaint or the message pump.
        /// </summary>
        private static void RefreshFlightPlannerLightweight()
        {
            // 轻量刷新：只重写 KML 并重绘界面
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                if (fp != null)
                {
                    try { fp.writeKML(); } catch { }
                    // Repaints the flight planner only if it is a Control that has not been
                    // disposed.
                    Control c = fp as Control;
                    if (c != null && !c.IsDisposed)
                    {
                        c.Invalidate(true);
                        c.Update();
                        c.Refresh();
                    }
                }
            }
            catch { }

            try
            {
                if (MainV2.instance != null && !MainV2.instance.IsDisposed)
                {
                    MainV2.instance.Invalidate(true);
                    MainV2.instance.Update();
                    MainV2.instance.Refresh();
                }
            }
            catch { }

            // Pumps pending messages so the repaints are processed before the caller shows its
            // next dialog or returns.
            try { Application.DoEvents(); } catch { }
        }

        /// <summary>
        /// Returns true only when the guard reads a non-null home and its coordinates pass
        /// `IsValidLatLng`. The outputs are zeroed first so they are defined on an early exit. With
        /// out-of-range coordinates the outputs keep the values read, even though the method
        /// returns false.
        /// </summary>
        private static bool TryReadHome(out double lat, out double lon, out double alt)
        {
            lat = 0.0; lon = 0.0; alt = 0.0;
            try
            {
                PointLatLngAlt home;
                if (!MpHomeSafetyGuard.TryReadCurrentHome(out home) || home == null)
                    return false;
                lat = home.Lat;
                lon = home.Lng;
                alt = home.Alt;
                return IsValidLatLng(lat, lon);
            }
            catch { return false; }
        }

        /// <summary>
        /// True only for a non-null grid that has not been disposed. An exception from the binding
        /// resets `grid` to null and returns false.
        /// </summary>
        private static bool TryGetFlightPlannerGrid(out DataGridView grid)
        {
            grid = null;
            try
            {
                return MissionPlannerNativeBinding.TryGetWaypointGrid(out grid)
                    && grid != null
                    && !grid.IsDisposed;
            }
            catch
            {
                grid = null;
                return false;
            }
        }

        /// <summary>
        /// NaN and infinity are rejected explicitly, and the range is inclusive, so -90 and 90 are
        /// accepted.
        /// </summary>
        private static bool IsValidLatitudeOnly(double lat)
        {
            if (double.IsNaN(lat) || double.IsInfinity(lat)) return false;
            return lat >= -90.0 && lat <= 90.0;
        }

        private static bool IsValidLongitudeOnly(double lng)
        {
            if (double.IsNaN(lng) || double.IsInfinity(lng)) return false;
            return lng >= -180.0 && lng <= 180.0;
        }

        /// <summary>
        /// Single write path for all three operations, including every write made inside the closed
        /// loop.
        /// </summary>
        private static bool TrySetHomeLocation(double lat, double lng, double alt, int decimals)
        {
            return MpHomeSafetyGuard.TryWriteHome(lat, lng, alt, decimals);
        }

        /// <summary>
        /// Inclusive bounds on both axes. NaN or infinity in either coordinate fails the whole
        /// pair.
        /// </summary>
        private static bool IsValidLatLng(double lat, double lng)
        {
            if (double.IsNaN(lat) || double.IsNaN(lng)) return false;
            if (double.IsInfinity(lat) || double.IsInfinity(lng)) return false;
            return lat >= -90.0 && lat <= 90.0 && lng >= -180.0 && lng <= 180.0;
        }
    }
}
