/*
 * Hosts two plugin side panels inside Mission Planner's flight-planning view: a right-docked
 * waypoint planning panel and a left-docked takeoff/landing panel. Both are held as static single
 * instances and reparented into the current planner's panelBASE. Show switches to the planner
 * view, rebuilds the panels if the planner instance changed, then shows one panel and hides the
 * other. Hide, the panels' close events, DetachShared and DetachSharedForHostShutdown hide or tear
 * them down. Entry points re-post themselves to the UI thread with BeginInvoke, so they can return
 * before the work runs, and almost every UI call swallows its exceptions.
 */
using MissionPlanner.Controls;
using MissionPlanner.GCSViews;
using MissionPlanner.Plugin;
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace RotateWaypointsPlugin1
{
    internal static class MpFlightPlannerSidePanelHost
    {
        /// <summary>
        /// Right-docked panel; stays null until the first non-takeoff/landing page is shown, and is
        /// nulled again by DisposePanels or shutdown detach.
        /// </summary>
        private static WaypointPlanningPanel _panel;
        private static TakeoffLandingPlanningPanel _takeoffLandingPanel;
        /// <summary>
        /// Planner whose panelBASE currently parents the panels; Show compares it with the live
        /// planner to decide whether the panels must be disposed and rebuilt.
        /// </summary>
        private static FlightPlanner _attachedPlanner;
        /// <summary>
        /// panelBASE whose SizeChanged is hooked to PlannerHost_SizeChanged, kept so the handler
        /// can be unhooked before another host is observed or the panels are torn down.
        /// </summary>
        private static Control _layoutObservedHost;
        private const Double GoldenRatio = 1.6180339887498949D;
        private const Double NestedGoldenMinor = 0.2360679774997897D;

        /// <summary>
        /// True when either panel exists, is not disposed and is visible; any exception reads as
        /// hidden.
        /// </summary>
        internal static Boolean IsVisible
        {
            get
            {
                try
                {
                    return IsControlVisible(_takeoffLandingPanel) || IsControlVisible(_panel);
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static WaypointPlanningPage? CurrentPage
        {
            get
            {
                try
                {
                    // The takeoff/landing panel wins when it is visible; otherwise the page comes
                    // from the right panel, and null means neither panel is showing.
                    if (IsControlVisible(_takeoffLandingPanel)) return WaypointPlanningPage.TakeoffLanding;
                    if (_panel == null || _panel.IsDisposed || !_panel.Visible) return null;
                    return _panel.CurrentPage;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Shows the requested page. TakeoffLanding goes to the left panel and every other page
        /// goes to the right panel. When called off the UI thread, it re-posts itself and returns
        /// at once.
        /// </summary>
        internal static void Show(
            PluginHost pluginHost,
            WaypointPlanningPage page,
            Func<IWin32Window, Boolean> accessGate,
            Action<Int32, Int32, String, Int32> rotateExecutor)
        {
            MissionPlanner.MainV2 main = ResolveMainForm(pluginHost);
            if (main == null || main.IsDisposed) return;

            if (main.InvokeRequired)
            {
                try
                {
                    // BeginInvoke queues the same call on the main form's thread. Any failure to
                    // post is swallowed, so the panel is simply not shown.
                    main.BeginInvoke((Action)(() => Show(pluginHost, page, accessGate, rotateExecutor)));
                }
                catch { }
                return;
            }

            try
            {
                // Switches the main window to the flight-planner view before its planner and
                // panelBASE are read.
                if (main.MenuFlightPlanner != null) main.MenuFlightPlanner.PerformClick();
            }
            catch { }

            FlightPlanner planner = main.FlightPlanner;
            if (planner == null || planner.IsDisposed || planner.panelBASE == null || planner.panelBASE.IsDisposed) return;
            // A different planner instance means the panels belong to a stale panelBASE, so they
            // are disposed and later recreated on the new one.
            if (_attachedPlanner != null && !ReferenceEquals(_attachedPlanner, planner)) DisposePanels();

            if (page == WaypointPlanningPage.TakeoffLanding)
            {
                ShowTakeoffLanding(planner, accessGate);
                return;
            }
            ShowRightPlanningPanel(planner, page, accessGate, rotateExecutor);
        }

        /// <summary>
        /// Hides both panels. The thread check uses whichever panel exists; with no panels it runs
        /// on the calling thread and only re-lays out the planner.
        /// </summary>
        internal static void Hide()
        {
            Control invokeControl = GetInvokeControl();
            if (invokeControl != null && !invokeControl.IsDisposed && invokeControl.InvokeRequired)
            {
                try
                {
                    invokeControl.BeginInvoke((Action)Hide);
                }
                catch { }
                return;
            }

            try
            {
                if (_panel != null && !_panel.IsDisposed) _panel.Visible = false;
            }
            catch { }
            try
            {
                if (_takeoffLandingPanel != null && !_takeoffLandingPanel.IsDisposed)
                {
                    // Deactivate runs before hiding so the section can drop its active state
                    // before it disappears.
                    _takeoffLandingPanel.Deactivate();
                    _takeoffLandingPanel.Visible = false;
                }
            }
            catch { }
            PerformPlannerLayout();
        }

        /// <summary>
        /// Disposes both panels on the UI thread of an existing panel; with no panels it disposes
        /// nothing and just clears the shared state.
        /// </summary>
        internal static void DetachShared()
        {
            Control invokeControl = GetInvokeControl();
            if (invokeControl != null && !invokeControl.IsDisposed && invokeControl.InvokeRequired)
            {
                try
                {
                    invokeControl.BeginInvoke((Action)DetachShared);
                }
                catch { }
                return;
            }
            DisposePanels();
        }

        /// <summary>
        /// Shutdown path: Interlocked.Exchange takes each panel out of its field so no other call
        /// can reach it. The panels are prepared, hidden and removed from their parent but not
        /// disposed, and each panel's own work is posted to its thread.
        /// </summary>
        internal static void DetachSharedForHostShutdown()
        {
            WaypointPlanningPanel panel = Interlocked.Exchange(ref _panel, null);
            TakeoffLandingPlanningPanel takeoffLandingPanel = Interlocked.Exchange(ref _takeoffLandingPanel, null);
            _attachedPlanner = null;
            if (_layoutObservedHost != null)
            {
                try { _layoutObservedHost.SizeChanged -= PlannerHost_SizeChanged; }
                catch { }
                _layoutObservedHost = null;
            }
            DetachRightForShutdown(panel);
            DetachTakeoffLandingForShutdown(takeoffLandingPanel);
        }

        private static void ShowRightPlanningPanel(
            FlightPlanner planner,
            WaypointPlanningPage page,
            Func<IWin32Window, Boolean> accessGate,
            Action<Int32, Int32, String, Int32> rotateExecutor)
        {
            // May create the panel or move it under the current planner's panelBASE; the null
            // check after it covers construction that left no usable panel.
            EnsureRightAttached(planner, accessGate, rotateExecutor);
            if (_panel == null || _panel.IsDisposed) return;

            try
            {
                // Only one panel shows at a time, so the takeoff/landing panel is deactivated and
                // hidden first.
                if (_takeoffLandingPanel != null && !_takeoffLandingPanel.IsDisposed)
                {
                    _takeoffLandingPanel.Deactivate();
                    _takeoffLandingPanel.Visible = false;
                }
            }
            catch { }

            // Hands the latest gate and executor to the panel, because a reused panel was built
            // with the callbacks from an earlier call.
            _panel.Configure(accessGate, rotateExecutor);
            // Width is recomputed on every show because panelBASE may have been resized while the
            // panel was hidden.
            _panel.Width = CalculateRightPanelWidth(planner.panelBASE);
            _panel.Visible = true;
            _panel.BringToFront();
            _panel.SelectPage(page);
            // Forces panelBASE to re-dock its children so the map area shrinks around the newly
            // visible panel.
            PerformPlannerLayout();
        }

        private static void ShowTakeoffLanding(FlightPlanner planner, Func<IWin32Window, Boolean> accessGate)
        {
            EnsureTakeoffLandingAttached(planner, accessGate);
            if (_takeoffLandingPanel == null || _takeoffLandingPanel.IsDisposed) return;

            try
            {
                if (_panel != null && !_panel.IsDisposed) _panel.Visible = false;
            }
            catch { }
            // Replaces the stored gate so the reused panel checks access with the caller's current
            // callback.
            _takeoffLandingPanel.Configure(accessGate);
            _takeoffLandingPanel.Width = CalculateTakeoffLandingPanelWidth(planner.panelBASE);
            _takeoffLandingPanel.Visible = true;
            // SendToBack moves it to the end of the z-order, which WinForms docks first, so it
            // claims the outer left edge before other docked siblings.
            try { _takeoffLandingPanel.SendToBack(); }
            catch { }
            // Reloads the section from the current mission each time the panel is shown.
            _takeoffLandingPanel.RefreshMissionState();
            PerformPlannerLayout();
        }

        /// <summary>
        /// Prefers the plugin host's main form and falls back to the static MainV2.instance. It
        /// returns null only when both lookups fail or yield nothing.
        /// </summary>
        private static MissionPlanner.MainV2 ResolveMainForm(PluginHost pluginHost)
        {
            try
            {
                if (pluginHost != null && pluginHost.MainForm != null) return pluginHost.MainForm;
            }
            catch { }
            try { return MissionPlanner.MainV2.instance; }
            catch { return null; }
        }

        /// <summary>
        /// Creates the right panel once per instance, subscribing CloseRequested only at creation
        /// so handlers are not doubled, then makes sure panelBASE parents it.
        /// </summary>
        private static void EnsureRightAttached(
            FlightPlanner planner,
            Func<IWin32Window, Boolean> accessGate,
            Action<Int32, Int32, String, Int32> rotateExecutor)
        {
            if (_panel == null || _panel.IsDisposed)
            {
                _panel = new WaypointPlanningPanel(accessGate, rotateExecutor)
                {
                    Name = "rwpgWaypointPlanningPanel",
                    Dock = DockStyle.Right,
                    Width = CalculateRightPanelWidth(planner.panelBASE)
                };
                _panel.CloseRequested += Panel_CloseRequested;
            }

            if (!ReferenceEquals(_panel.Parent, planner.panelBASE))
            {
                try
                {
                    // Takes the panel off any previous parent before adding it, because one
                    // control can have only one parent.
                    if (_panel.Parent != null) _panel.Parent.Controls.Remove(_panel);
                }
                catch { }
                planner.panelBASE.Controls.Add(_panel);
                // Keeps the panel above sibling controls of panelBASE after it is re-added.
                _panel.BringToFront();
            }
            _attachedPlanner = planner;
        }

        private static void EnsureTakeoffLandingAttached(FlightPlanner planner, Func<IWin32Window, Boolean> accessGate)
        {
            if (_takeoffLandingPanel == null || _takeoffLandingPanel.IsDisposed)
            {
                _takeoffLandingPanel = new TakeoffLandingPlanningPanel(accessGate)
                {
                    Name = "rwpgTakeoffLandingPlanningPanel",
                    Dock = DockStyle.Left,
                    Width = CalculateTakeoffLandingPanelWidth(planner.panelBASE)
                };
                _takeoffLandingPanel.CloseRequested += TakeoffLandingPanel_CloseRequested;
            }

            if (!ReferenceEquals(_takeoffLandingPanel.Parent, planner.panelBASE))
            {
                try
                {
                    if (_takeoffLandingPanel.Parent != null)
                        _takeoffLandingPanel.Parent.Controls.Remove(_takeoffLandingPanel);
                }
                catch { }
                planner.panelBASE.Controls.Add(_takeoffLandingPanel);
                try { _takeoffLandingPanel.SendToBack(); }
                catch { }
            }
            _attachedPlanner = planner;
            // The only place where panelBASE resizing starts being observed. Until the
            // takeoff/landing panel has been attached once, resizes do not recompute the right
            // panel's width either.
            ObservePlannerLayout(planner);
        }

        /// <summary>
        /// Right panel width from the host's client width. Example: 1000 gives 1000-420=580, and
        /// min(470,580)=470. For 700, 280 is under 360, so max(320,350)=350. A missing, zero-width
        /// or failing host gives 470.
        /// </summary>
        private static Int32 CalculateRightPanelWidth(Control host)
        {
            try
            {
                Int32 availableWidth = host == null ? 0 : host.ClientSize.Width;
                if (availableWidth <= 0) return 470;
                Int32 preferredMapWidth = availableWidth - 420;
                return preferredMapWidth < 360
                    ? Math.Max(320, availableWidth / 2)
                    : Math.Min(470, preferredMapWidth);
            }
            catch
            {
                return 470;
            }
        }

        /// <summary>
        /// Left panel width in DPI-scaled pixels. At scale 1 with 1000 px available:
        /// round(1000*0.236)=236 is raised to 521 and clamped to 508..576, giving 521. The reserved
        /// map is max(610, round(1000/1.618)=618)=618, so the map gets 382 and the panel is cut to
        /// 382.
        /// </summary>
        private static Int32 CalculateTakeoffLandingPanelWidth(Control host)
        {
            try
            {
                Single scale = GetDpiScale(host);
                Int32 available = host == null ? 0 : host.ClientSize.Width;
                Int32 panel60 = ScaleUi(508, scale);
                Int32 panel58 = ScaleUi(521, scale);
                Int32 panel56 = ScaleUi(576, scale);
                if (available <= 0) return panel58;

                // The Max with panel58 means the clamp's lower bound never binds; only the upper
                // bound trims wide hosts. At 3000 px, 708 becomes 576.
                Int32 panelWidth = Clamp(
                    Math.Max((Int32)Math.Round(available * NestedGoldenMinor), panel58),
                    panel60,
                    panel56);
                Int32 reservedMap = Math.Max(
                    ScaleUi(610, scale),
                    (Int32)Math.Round(available / GoldenRatio));
                // Inner Min keeps at least one pixel for the map even when the reserved width
                // exceeds the host. Example: 500 px available with 618 reserved gives 500-499=1.
                Int32 map = Math.Max(1, available - Math.Min(available - 1, reservedMap));
                if (panelWidth > map) panelWidth = map;
                // Final bound keeps the panel between 1 and available-1 pixels, so it can never
                // take the whole host.
                return Math.Max(1, Math.Min(panelWidth, Math.Max(1, available - 1)));
            }
            catch
            {
                // The unscaled default, returned only when the calculation throws.
                return 521;
            }
        }

        /// <summary>
        /// Moves the SizeChanged subscription to the planner's current panelBASE; if that host is
        /// already observed, it returns without resubscribing.
        /// </summary>
        private static void ObservePlannerLayout(FlightPlanner planner)
        {
            Control host = null;
            try { host = planner == null ? null : planner.panelBASE; }
            catch { }

            if (ReferenceEquals(_layoutObservedHost, host)) return;
            if (_layoutObservedHost != null)
            {
                try { _layoutObservedHost.SizeChanged -= PlannerHost_SizeChanged; }
                catch { }
            }

            _layoutObservedHost = host;
            if (_layoutObservedHost != null && !_layoutObservedHost.IsDisposed)
            {
                try { _layoutObservedHost.SizeChanged += PlannerHost_SizeChanged; }
                catch { }
            }
        }

        /// <summary>
        /// On host resize, recomputes the width of each visible panel with the same formulas used
        /// when showing, then re-docks. Hidden panels keep their old width until the next Show.
        /// </summary>
        private static void PlannerHost_SizeChanged(Object sender, EventArgs e)
        {
            try
            {
                FlightPlanner planner = _attachedPlanner;
                if (planner == null || planner.IsDisposed || planner.panelBASE == null || planner.panelBASE.IsDisposed) return;

                if (_takeoffLandingPanel != null && !_takeoffLandingPanel.IsDisposed && _takeoffLandingPanel.Visible)
                    _takeoffLandingPanel.Width = CalculateTakeoffLandingPanelWidth(planner.panelBASE);
                if (_panel != null && !_panel.IsDisposed && _panel.Visible)
                    _panel.Width = CalculateRightPanelWidth(planner.panelBASE);
                planner.panelBASE.PerformLayout();
            }
            catch { }
        }

        /// <summary>
        /// DPI scale relative to 96 DPI, read from a Graphics created on the control. Example: 144
        /// DPI gives 1.5. Values are clamped to 1..3, and a disposed control, a failure or an
        /// invalid ratio gives 1.
        /// </summary>
        private static Single GetDpiScale(Control control)
        {
            try
            {
                if (control != null && !control.IsDisposed)
                {
                    using (Graphics graphics = control.CreateGraphics())
                    {
                        Single scale = graphics.DpiX / 96f;
                        if (!Single.IsNaN(scale) && !Single.IsInfinity(scale) && scale > 0f)
                            return Math.Max(1f, Math.Min(3f, scale));
                    }
                }
            }
            catch { }
            return 1f;
        }

        /// <summary>
        /// Example: 521 at scale 1.25 is round(651.25)=651; the result is never below 1.
        /// </summary>
        private static Int32 ScaleUi(Int32 logicalPixels, Single scale)
        {
            return Math.Max(1, (Int32)Math.Round(logicalPixels * scale));
        }

        private static Int32 Clamp(Int32 value, Int32 minimum, Int32 maximum)
        {
            if (value < minimum) return minimum;
            return value > maximum ? maximum : value;
        }

        /// <summary>
        /// The right panel's close button only hides it; the instance is kept and reused by the
        /// next Show.
        /// </summary>
        private static void Panel_CloseRequested(Object sender, EventArgs e)
        {
            try
            {
                if (_panel != null && !_panel.IsDisposed) _panel.Visible = false;
            }
            catch { }
            PerformPlannerLayout();
        }

        private static void TakeoffLandingPanel_CloseRequested(Object sender, EventArgs e)
        {
            try
            {
                if (_takeoffLandingPanel != null && !_takeoffLandingPanel.IsDisposed)
                {
                    _takeoffLandingPanel.Deactivate();
                    _takeoffLandingPanel.Visible = false;
                }
            }
            catch { }
            PerformPlannerLayout();
        }

        private static Boolean IsControlVisible(Control control)
        {
            try
            {
                return control != null && !control.IsDisposed && control.Visible;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks an existing panel to test and marshal to the UI thread, trying the takeoff/landing
        /// panel first. It returns null when neither panel exists.
        /// </summary>
        private static Control GetInvokeControl()
        {
            try
            {
                if (_takeoffLandingPanel != null && !_takeoffLandingPanel.IsDisposed) return _takeoffLandingPanel;
            }
            catch { }
            try
            {
                if (_panel != null && !_panel.IsDisposed) return _panel;
            }
            catch { }
            return null;
        }

        private static void PerformPlannerLayout()
        {
            // Reads the field once so the checks and the layout calls act on the same planner.
            try
            {
                FlightPlanner planner = _attachedPlanner;
                if (planner == null || planner.IsDisposed || planner.panelBASE == null || planner.panelBASE.IsDisposed) return;
                planner.panelBASE.PerformLayout();
                // Invalidate(true) repaints the children too, so the area left by a hidden panel
                // is redrawn.
                planner.panelBASE.Invalidate(true);
            }
            catch { }
        }

        /// <summary>
        /// Clears the fields before touching the old instances, so properties and handlers that run
        /// during removal or disposal already see no panel. Each panel is then unsubscribed,
        /// removed from its parent and disposed.
        /// </summary>
        private static void DisposePanels()
        {
            WaypointPlanningPanel panel = _panel;
            TakeoffLandingPlanningPanel takeoffLandingPanel = _takeoffLandingPanel;
            _panel = null;
            _takeoffLandingPanel = null;
            _attachedPlanner = null;
            if (_layoutObservedHost != null)
            {
                try { _layoutObservedHost.SizeChanged -= PlannerHost_SizeChanged; }
                catch { }
                _layoutObservedHost = null;
            }

            if (panel != null)
            {
                try { panel.CloseRequested -= Panel_CloseRequested; }
                catch { }
                try
                {
                    if (panel.Parent != null) panel.Parent.Controls.Remove(panel);
                }
                catch { }
                try { panel.Dispose(); }
                catch { }
            }

            if (takeoffLandingPanel != null)
            {
                try { takeoffLandingPanel.CloseRequested -= TakeoffLandingPanel_CloseRequested; }
                catch { }
                try
                {
                    if (takeoffLandingPanel.Parent != null) takeoffLandingPanel.Parent.Controls.Remove(takeoffLandingPanel);
                }
                catch { }
                try { takeoffLandingPanel.Dispose(); }
                catch { }
            }
        }

        /// <summary>
        /// Unsubscribes, prepares, hides and unparents the right panel. The work is posted when the
        /// panel's thread differs from the caller's, and otherwise runs inline.
        /// </summary>
        private static void DetachRightForShutdown(WaypointPlanningPanel panel)
        {
            if (panel == null) return;
            Action work = () =>
            {
                try { panel.CloseRequested -= Panel_CloseRequested; }
                catch { }
                try { panel.PrepareForHostShutdown(); }
                catch { }
                try { panel.Visible = false; }
                catch { }
                try
                {
                    if (panel.Parent != null) panel.Parent.Controls.Remove(panel);
                }
                catch { }
            };
            try
            {
                if (!panel.IsDisposed && panel.InvokeRequired)
                {
                    panel.BeginInvoke(work);
                }
                else
                {
                    work();
                }
            }
            catch { }
        }

        /// <summary>
        /// Same shutdown steps as DetachRightForShutdown, applied to the takeoff/landing panel and
        /// its own close handler.
        /// </summary>
        private static void DetachTakeoffLandingForShutdown(TakeoffLandingPlanningPanel panel)
        {
            if (panel == null) return;
            Action work = () =>
            {
                try { panel.CloseRequested -= TakeoffLandingPanel_CloseRequested; }
                catch { }
                try { panel.PrepareForHostShutdown(); }
                catch { }
                try { panel.Visible = false; }
                catch { }
                try
                {
                    if (panel.Parent != null) panel.Parent.Controls.Remove(panel);
                }
                catch { }
            };
            try
            {
                if (!panel.IsDisposed && panel.InvokeRequired)
                {
                    panel.BeginInvoke(work);
                }
                else
                {
                    work();
                }
            }
            catch { }
        }
    }
}
