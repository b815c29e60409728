/*
 * Puts one shared overlay control on the Mission Planner flight plan map, pinned to its
 * bottom-left corner, in either azimuth mode or corner mode. ShowInternal finds the map by first
 * clicking the flight planner menu and reading MainV2's FlightPlanner, falling back to
 * FlightPlanner.instance. It then runs a delegate on the map's UI thread that creates or reuses
 * the static _control, moves it onto the map, switches its mode, positions it, shows it and
 * refreshes its binding. Hide marshals only a visibility change to the control's thread. Errors go
 * to a message box, and failures while showing that box are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.GCSViews;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// 方位角间距计算工具的宿主 UI，嵌入 Mission Planner 飞行计划地图左下角。
    /// </summary>
    internal static class AzimuthDistanceMapOverlayHost
    {
        /// <summary>
        /// Pixel gaps from the map's left and bottom edges; MarginLeft also serves as the smallest
        /// allowed top coordinate.
        /// </summary>
        private const int MarginLeft = 8;
        private const int MarginBottom = 8;

        /// <summary>
        /// The single overlay instance shared by every Show call; it is recreated only when null or
        /// disposed, otherwise reused and re-parented.
        /// </summary>
        private static AzimuthDistanceMapOverlayControl _control;

        internal static void Show(object pluginHost, IWin32Window owner)
        {
            ShowInternal(pluginHost, owner, false);
        }

        internal static void ShowCorner(object pluginHost, IWin32Window owner)
        {
            ShowInternal(pluginHost, owner, true);
        }

        private static void ShowInternal(object pluginHost, IWin32Window owner, bool cornerMode)
        {
            // Title used for every message box raised during this call.
            string toolName = cornerMode ? "夹角" : "方位角+距离";

            try
            {
                FlightPlanner fp = null;
                try
                {
                    MainV2 main = MainV2.instance;
                    if (main != null)
                    {
                        // Clicking the menu first switches the main window to the flight planner
                        // view before FlightPlanner is read.
                        if (main.MenuFlightPlanner != null)
                            main.MenuFlightPlanner.PerformClick();
                        fp = main.FlightPlanner;
                    }
                }
                catch
                {
                    // 交给下面统一判空。
                }

                // Fallback used when MainV2 is unavailable or reading it threw.
                if (fp == null)
                    fp = FlightPlanner.instance;

                Control map = fp != null ? fp.MainMap : null;
                // Without a live map, the method reports and returns without touching _control.
                if (map == null || map.IsDisposed)
                {
                    MessageBox.Show(
                        owner,
                        "当前未找到 Mission Planner 飞行计划地图，请先进入飞行计划页面后再打开。",
                        toolName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Deferred so it can run on the map's thread; disposal is checked again because a
                // queued BeginInvoke may run after the map was disposed.
                System.Action showAction = delegate()
                {
                    try
                    {
                        if (map.IsDisposed)
                            return;

                        if (_control == null || _control.IsDisposed)
                        {
                            _control = new AzimuthDistanceMapOverlayControl(pluginHost);
                        }
                        else
                        {
                            // A reused control is handed the latest plugin host.
                            _control.UpdatePluginHost(pluginHost);
                        }

                        if (!ReferenceEquals(_control.Parent, map))
                        {
                            try
                            {
                                // Errors from the old parent are ignored so the add onto the map
                                // still happens.
                                if (_control.Parent != null && !_control.Parent.IsDisposed)
                                    _control.Parent.Controls.Remove(_control);
                            }
                            catch { }

                            map.Controls.Add(_control);
                        }

                        if (cornerMode)
                        {
                            _control.ShowCornerMode();
                        }
                        else
                        {
                            _control.ShowAzimuthMode();
                        }

                        // Positioning reads the overlay's Height, so it runs after the mode
                        // switch.
                        PositionAtBottomLeft(map, _control);
                        _control.Visible = true;
                        _control.BringToFront();
                        _control.RefreshActiveBinding();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            MessageBox.Show(
                                owner,
                                "打开地图内" + toolName + "工具失败：\r\n" + ex.Message,
                                toolName,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                        catch { }
                    }
                };

                // Marshals only when the map has a handle and the caller is off its thread;
                // otherwise the delegate runs synchronously here.
                if (map.IsHandleCreated && map.InvokeRequired)
                    map.BeginInvoke(showAction);
                else
                    showAction();
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show(
                        owner,
                        "打开地图内" + toolName + "工具失败：\r\n" + ex.Message,
                        toolName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                catch { }
            }
        }

        /// <summary>
        /// Only hides the overlay and neither disposes nor detaches it, so the next Show reuses the
        /// same instance.
        /// </summary>
        internal static void Hide()
        {
            try
            {
                // Local copy captured so the delegate acts on this instance even if _control is
                // replaced before it runs.
                AzimuthDistanceMapOverlayControl current = _control;
                if (current == null || current.IsDisposed)
                    return;

                System.Action hideAction = delegate()
                {
                    try
                    {
                        if (!current.IsDisposed)
                            current.Visible = false;
                    }
                    catch { }
                };

                if (current.IsHandleCreated && current.InvokeRequired)
                    current.BeginInvoke(hideAction);
                else
                    hideAction();
            }
            catch { }
        }

        private static void PositionAtBottomLeft(Control map, Control overlay)
        {
            if (map == null || overlay == null)
                return;

            // Bottom|Left anchoring keeps the gap to the bottom edge when the map is resized.
            overlay.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Example: map height 600, overlay 200 gives top = max(8, 600 - 200 - 8) = 392; a
            // 700-high overlay would give a negative value, which is clamped to 8.
            int top = Math.Max(MarginLeft, map.ClientSize.Height - overlay.Height - MarginBottom);
            overlay.Location = new Point(MarginLeft, top);
        }
    }
}
