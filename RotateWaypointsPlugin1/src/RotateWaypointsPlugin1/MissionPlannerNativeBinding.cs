/*
 * Binds lazily to the current MissionPlanner flight planner's waypoint grid and default-altitude
 * control, and keeps a shared version counter that rises whenever either may have changed. Each
 * public accessor except MissionVersion first calls EnsureBound. EnsureBound notices a replaced
 * FlightPlanner instance, drops the old state and subscribes to the new controls' change events.
 * Those event handlers raise the counter and refresh a cached altitude, which
 * TryGetDefaultAltitude falls back on when the control can't be read. All state is static and
 * shared by every caller.
 */
using MissionPlanner.Comms;
using System;
using System.Linq;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.GCSViews;
using MissionPlanner.Plugin;
using MissionPlanner.Utilities;

namespace RotateWaypointsPlugin1
{
    internal static class MissionPlannerNativeBinding
    {
        /// <summary>
        /// Identity of the FlightPlanner last bound; when FlightPlanner.instance differs,
        /// EnsureBound treats everything cached as stale.
        /// </summary>
        private static Control _flightPlannerRoot;
        private static DataGridView _waypointGrid;
        private static Control _defaultAltitudeControl;

        private static double _defaultAltitude;
        /// <summary>
        /// Separates "never read" from a real altitude of 0, since _defaultAltitude is 0 in both
        /// cases.
        /// </summary>
        private static bool _hasDefaultAltitude;
        /// <summary>
        /// Only ever incremented, never reset, so callers can remember a value and compare later;
        /// equal values mean none of the tracked events or rebinds happened in between.
        /// </summary>
        private static int _missionVersion;

        public static int MissionVersion
        {
            get { return _missionVersion; }
        }

        public static bool TryGetWaypointGrid(out DataGridView grid)
        {
            EnsureBound();
            grid = _waypointGrid;
            return grid != null && !grid.IsDisposed;
        }

        /// <summary>
        /// Prefers a live read of the control and refreshes the cache on success; otherwise returns
        /// the last good value, or false if none was ever read. A live read here does not raise the
        /// version, unlike the event path through UpdateDefaultAltitudeCache.
        /// </summary>
        public static bool TryGetDefaultAltitude(out double altitude)
        {
            EnsureBound();

            double tmpValue;
            if (_defaultAltitudeControl != null
                && !_defaultAltitudeControl.IsDisposed
                && TryReadControlNumber(_defaultAltitudeControl, out tmpValue))
            {
                _defaultAltitude = tmpValue;
                _hasDefaultAltitude = true;
                altitude = tmpValue;
                return true;
            }

            altitude = _defaultAltitude;
            return _hasDefaultAltitude;
        }

        /// <summary>
        /// Handlers are detached before the references are dropped, so the old controls stop
        /// changing the counter. The counter is raised here and again when EnsureBound binds.
        /// </summary>
        public static void ForceRebind()
        {
            DetachGridEvents();
            DetachDefaultAltitudeEvents();

            _flightPlannerRoot = null;
            _waypointGrid = null;
            _defaultAltitudeControl = null;

            _hasDefaultAltitude = false;
            _defaultAltitude = 0;
            _missionVersion++;

            // Because _flightPlannerRoot is now null, EnsureBound takes its reset branch and
            // reattaches both controls, so one call can raise the counter several times.
            EnsureBound();
        }

        private static void EnsureBound()
        {
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                Control fpCtrl = fp;

                // With no live planner, the existing bindings are left as they are and the
                // accessors report whatever is still cached.
                if (fp == null || fpCtrl == null || fpCtrl.IsDisposed)
                {
                    return;
                }

                // Old handlers are removed before the references are replaced, so controls of a
                // discarded planner cannot keep raising the counter.
                if (!ReferenceEquals(_flightPlannerRoot, fpCtrl))
                {
                    DetachGridEvents();
                    DetachDefaultAltitudeEvents();

                    _flightPlannerRoot = fpCtrl;
                    _waypointGrid = null;
                    _defaultAltitudeControl = null;

                    _hasDefaultAltitude = false;
                    _defaultAltitude = 0;

                    _missionVersion++;
                }

                // Reattaches on a disposed grid too, covering the planner rebuilding its child
                // controls without being replaced itself.
                if (_waypointGrid == null || _waypointGrid.IsDisposed)
                {
                    AttachGrid(fp.Commands);
                }

                if (_defaultAltitudeControl == null || _defaultAltitudeControl.IsDisposed)
                {
                    AttachDefaultAltitudeControl(fp.TXT_DefaultAlt);
                }
            }
            catch
            {
            }
        }

        private static Control GetFlightPlannerRoot()
        {
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                if (fp != null && !fp.IsDisposed)
                {
                    return fp;
                }
            }
            catch
            {
            }

            try
            {
                MainV2 main = MainV2.instance;
                if (main != null)
                {
                    Control candidate = main.FlightPlanner;
                    if (candidate != null && !candidate.IsDisposed)
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static void AttachGrid(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
            {
                return;
            }

            // Detaching first means calling this twice never leaves handlers subscribed twice on
            // the same grid.
            DetachGridEvents();
            _waypointGrid = grid;

            _waypointGrid.RowsAdded += WaypointGridChanged;
            _waypointGrid.RowsRemoved += WaypointGridChanged;
            _waypointGrid.CellValueChanged += WaypointGridCellValueChanged;
            _waypointGrid.DataBindingComplete += WaypointGridDataBindingComplete;

            // A newly bound grid may hold a different mission, so the counter rises even though no
            // row event fired.
            _missionVersion++;
        }

        private static void DetachGridEvents()
        {
            if (_waypointGrid == null)
            {
                return;
            }

            try { _waypointGrid.RowsAdded -= WaypointGridChanged; } catch { }
            try { _waypointGrid.RowsRemoved -= WaypointGridChanged; } catch { }
            try { _waypointGrid.CellValueChanged -= WaypointGridCellValueChanged; } catch { }
            try { _waypointGrid.DataBindingComplete -= WaypointGridDataBindingComplete; } catch { }

            // Cleared here so the null checks in EnsureBound and the accessors see the grid as
            // unbound.
            _waypointGrid = null;
        }

        /// <summary>
        /// Two overloads exist because RowsAdded and RowsRemoved use different event-argument
        /// types; both only raise the counter.
        /// </summary>
        private static void WaypointGridChanged(object sender, DataGridViewRowsAddedEventArgs e)
        {
            _missionVersion++;
        }

        private static void WaypointGridChanged(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            _missionVersion++;
        }

        private static void WaypointGridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            _missionVersion++;
        }

        private static void WaypointGridDataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            _missionVersion++;
        }

        private static void AttachDefaultAltitudeControl(Control c)
        {
            if (c == null || c.IsDisposed)
            {
                return;
            }

            DetachDefaultAltitudeEvents();
            _defaultAltitudeControl = c;

            // TextChanged is hooked for every control type, and ValueChanged as well for a
            // NumericUpDown, so either kind of edit refreshes the cache.
            _defaultAltitudeControl.TextChanged += DefaultAltitudeTextChanged;

            var nud = _defaultAltitudeControl as NumericUpDown;
            if (nud != null)
            {
                nud.ValueChanged += DefaultAltitudeValueChanged;
            }

            // Seeds the cache right away instead of waiting for the first edit.
            UpdateDefaultAltitudeCache();
        }

        private static void DetachDefaultAltitudeEvents()
        {
            if (_defaultAltitudeControl == null)
            {
                return;
            }

            try { _defaultAltitudeControl.TextChanged -= DefaultAltitudeTextChanged; } catch { }

            try
            {
                var nud = _defaultAltitudeControl as NumericUpDown;
                if (nud != null)
                {
                    nud.ValueChanged -= DefaultAltitudeValueChanged;
                }
            }
            catch { }

            _defaultAltitudeControl = null;
        }

        private static void DefaultAltitudeTextChanged(object sender, EventArgs e)
        {
            UpdateDefaultAltitudeCache();
        }

        private static void DefaultAltitudeValueChanged(object sender, EventArgs e)
        {
            UpdateDefaultAltitudeCache();
        }

        /// <summary>
        /// Only a successful parse updates the cache, so a half-typed or empty box keeps the
        /// previous altitude; the counter rises on each success, even when the value has not
        /// changed.
        /// </summary>
        private static void UpdateDefaultAltitudeCache()
        {
            double tmpValue;
            if (_defaultAltitudeControl != null && TryReadControlNumber(_defaultAltitudeControl, out tmpValue))
            {
                _defaultAltitude = tmpValue;
                _hasDefaultAltitude = true;
                _missionVersion++;
            }
        }

        private static bool TryReadControlNumber(Control c, out double value)
        {
            value = 0;

            if (c == null || c.IsDisposed)
            {
                return false;
            }

            try
            {
                var nud = c as NumericUpDown;
                if (nud != null)
                {
                    // NumericUpDown holds a decimal, so its value is read directly instead of
                    // parsing Text.
                    value = (double)nud.Value;
                    return true;
                }

                return TryParseNumber(c.Text, out value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tolerates comma decimal separators and spaces before an invariant-culture parse; empty
        /// or whitespace text returns false with value 0.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string t = text.Trim();
            // The full-width comma is mapped to an ordinary comma so the rules below treat both
            // alike.
            t = t.Replace('，', ',');

            bool hasDot = t.IndexOf('.') >= 0;
            // True only when the text contains exactly one comma.
            bool hasComma = t.Split(',').Length == 2;

            // A single comma with no dot is read as a decimal separator: "12,5" becomes "12.5",
            // giving 12.5.
            if (!hasDot && hasComma)
            {
                t = t.Replace(',', '.');
            }

            // Spaces inside the number are removed, so "1 200" parses as 1200; any comma still
            // left becomes a dot.
            t = t.Replace(" ", string.Empty).Replace(",", ".");

            return double.TryParse(t, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
}
