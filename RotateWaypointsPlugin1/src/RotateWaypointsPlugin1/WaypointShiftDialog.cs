/*
 * Moves the points of the Mission Planner Flight Plan through a fixed-layout dialog, either the
 * whole plan rigidly or one point alone. The target can be a typed decimal or degree-minute-second
 * coordinate, a bearing and distance, or another plan point picked from a menu. Opening the window
 * passes an unlock check. Each shift then reads Home and the Commands grid into a native buffer,
 * and the base and target menus list that snapshot and store indexes into it. The click handlers
 * validate input, turn the selections into point numbers or canonical text, and hand them to
 * WaypointShiftService, with one static instance serving as the shared tool window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Globalization;

using RotateWaypointsPlugin.NativeSync;

using MissionPlanner;
using MissionPlanner.GCSViews;
using MissionPlanner.Utilities;


namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Holds three input areas, each with its own shift button: a typed coordinate, a bearing and
    /// distance, and a pair of plan points picked from menus. The mode radio buttons decide whether
    /// a shift moves the whole plan or one point. The base and target are kept as indexes into the
    /// current snapshot, not as coordinates, so they are resolved again at every click.
    /// </summary>
    public class WaypointShiftDialog : Form
    {
        /// <summary>
        /// Read-only box showing the base label. SyncBasePointText writes the same text into this
        /// box and into _txtBasePointBottom, so both always show one selection.
        /// </summary>
        private TextBox _txtBasePoint;
        /// <summary>
        /// Both base arrow buttons share OnBaseDropClick and the single _ctxBaseMenu. The handler
        /// chooses which button the menu drops under.
        /// </summary>
        private DropDownArrowButton _btnBaseDrop;
        private ContextMenuStrip _ctxBaseMenu;

        /// <summary>
        /// Decimal target boxes. TryGetTargetLatLon passes them to CoordinateConversionService
        /// together with the degree, minute and second boxes, and
        /// ApplyCoordinateTargetFromConverter fills them from outside.
        /// </summary>
        private TextBox _txtLatDec;
        private TextBox _txtLonDec;
        /// <summary>
        /// Number of decimal places for output. It is read through GetDecimals, which clamps the
        /// value and saves it as the preference.
        /// </summary>
        private TextBox _txtDecimals;
        /// <summary>
        /// Rounding flag, read through UseRoundOutput and passed to the coordinate parser and to
        /// every shift call.
        /// </summary>
        private CheckBox _chkRoundOutput;

        /// <summary>
        /// Degree, minute and second boxes for the target latitude.
        /// ApplyCoordinateTargetFromConverter blanks all six degree, minute and second boxes.
        /// </summary>
        private TextBox _txtLatDeg;
        private TextBox _txtLatMin;
        private TextBox _txtLatSec;

        /// <summary>
        /// Degree, minute and second boxes for the target longitude, read together with the
        /// latitude boxes.
        /// </summary>
        private TextBox _txtLonDeg;
        private TextBox _txtLonMin;
        private TextBox _txtLonSec;

        /// <summary>
        /// Bearing and distance are read as text and normalized before use. Only their canonical
        /// texts reach the shift service.
        /// </summary>
        private TextBox _txtBearing;
        private TextBox _txtDistance;

        /// <summary>
        /// One of the two mode buttons is checked at a time. IsSinglePointShiftMode reads only the
        /// single-point button.
        /// </summary>
        private RadioButton _rdoRigidShift;
        private RadioButton _rdoSinglePointShift;
        private Label _lblShiftModeHint;
        /// <summary>
        /// Shift button of the coordinate row, handled by OnShiftByLatLonClick. _btnShiftBearing
        /// triggers OnShiftByBearingClick.
        /// </summary>
        private RoundButton _btnShiftDec;
        private RoundButton _btnShiftBearing;

        /// <summary>
        /// A second view of the same base selection, placed beside the point-pick shift button.
        /// </summary>
        private TextBox _txtBasePointBottom;
        private DropDownArrowButton _btnBaseDropBottom;

        /// <summary>
        /// Read-only target label. The target selection is used only by the point-pick shift.
        /// </summary>
        private TextBox _txtTargetPoint;
        private DropDownArrowButton _btnTargetDrop;
        private ContextMenuStrip _ctxTargetMenu;

        /// <summary>
        /// Shift button for the two menu-picked points, handled by OnShiftBySelectedPointClick.
        /// </summary>
        private RoundButton _btnShiftByPick;
        /// <summary>
        /// Native buffer that SyncFromGrid fills and GetManagedSnapshot reads. It is either passed
        /// in by a caller or created by the constructor.
        /// </summary>
        private WaypointNativeBuffer _nativeBuffer;
        /// <summary>
        /// True only when the constructor created _nativeBuffer. OnFormClosed disposes the buffer
        /// only in that case.
        /// </summary>
        private readonly bool _ownsNativeBuffer;
        /// <summary>
        /// Latest managed snapshot. Slot 0 is Home and the other slots are plan entries. It is null
        /// whenever the last sync failed, and every menu and index lookup checks for that.
        /// </summary>
        private WaypointNativeBuffer.NativeWaypoint[] _baseWaypoints;
        /// <summary>
        /// Set to the Commands grid on each successful lookup and cleared when the lookup throws.
        /// </summary>
        private DataGridView _cachedWpGrid;
        /// <summary>
        /// Message of the exception from the last failed sync, or null after a successful one.
        /// RequireFreshGroundStationSnapshot shows it to the user.
        /// </summary>
        private string _lastGroundStationSyncError;
        /// <summary>
        /// Flight planner control found by its type name. TryGetFlightPlannerRoot reuses it until
        /// it is disposed and then searches again.
        /// </summary>
        private Control _cachedFlightPlannerRoot;

        /// <summary>
        /// This flag is static, so it is shared by every dialog in the process and updated by each
        /// unlock check.
        /// </summary>
        private static bool _unlocked;
        /// <summary>
        /// This field holds the single shared tool window. It is replaced only when it has been
        /// disposed.
        /// </summary>
        private static WaypointShiftDialog _toolInstance;

        /// <summary>
        /// Used by GetDecimals when the decimals box cannot be parsed.
        /// </summary>
        private const int DefaultHighPrecisionDecimals = 13;
        /// <summary>
        /// Upper clamp for the decimals. Any larger value becomes this value.
        /// </summary>
        private const int MaxHighPrecisionDecimals = 100;
        /// <summary>
        /// Decimals above this value trigger the confirmation prompt in
        /// ConfirmMpPrecisionRiskIfNeeded.
        /// </summary>
        private const int MpRecommendedMaxShiftDecimals = 13;

        /// <summary>
        /// Creates a dialog that builds and owns its own native buffer.
        /// </summary>
        public WaypointShiftDialog() : this(null)
        {
        }

        /// <summary>
        /// Copies both selection indexes and the mode to another dialog, then refreshes its labels.
        /// The indexes are copied as they stand. On a different snapshot, an index out of range is
        /// shown by GetWpLabelByNativeIndex as "WP? (n)".
        /// </summary>
        private void CopyUiStateTo(WaypointShiftDialog other)
        {
            other._currentBaseNativeIndex = _currentBaseNativeIndex;
            other._currentTargetNativeIndex = _currentTargetNativeIndex;
            if (_rdoSinglePointShift != null && other._rdoSinglePointShift != null)
            {
                other._rdoSinglePointShift.Checked = _rdoSinglePointShift.Checked;
            }
            if (_rdoRigidShift != null && other._rdoRigidShift != null && other._rdoSinglePointShift != null)
            {
                // The rigid button is set from the other dialog's single-point state, so exactly
                // one of the two ends up checked whatever its earlier state was.
                other._rdoRigidShift.Checked = !other._rdoSinglePointShift.Checked;
            }
            other.SyncBasePointText();
            other.SyncTargetPointText();
        }

        /// <summary>
        /// Runs the unlock check when the form is first shown, whichever path opened it. A locked
        /// result closes the form before anything else happens.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            if (!EnsureUnlockedOrPromptLogin(Owner ?? GetMpOwner()))
            {
                // Any exception from Close is ignored. The return keeps the modal hand-off below
                // from running.
                try { Close(); } catch { }
                return;
            }

            // When this form was opened with ShowDialog, it hands its buffer to a new modeless
            // copy and then closes itself. The close goes through BeginInvoke so that it runs
            // after OnShown has returned and the copy is already shown.
            if (Modal)
            {
                // A caller's buffer is shared with the copy, which never disposes it. A buffer this
                // form created is disposed on close, so the copy then creates and owns its own.
                var dlg = new WaypointShiftDialog(_ownsNativeBuffer ? null : _nativeBuffer);
                dlg.ShowInTaskbar = true;
                dlg.TopMost = false;
                dlg.StartPosition = FormStartPosition.Manual;
                // The copy opens at this form's location, so the hand-off does not move the window
                // on screen.
                dlg.Location = Location;

                // The copy gets this form's owner, or the Mission Planner main window when this
                // form has none.
                var owner = Owner ?? GetMpOwner();
                if (owner != null)
                    dlg.Show(owner);
                else
                    dlg.Show();

                dlg.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // Raising TopMost for a moment pushes the window in front of Mission
                        // Planner. Restoring the saved value afterwards keeps it from staying
                        // above every other window. This runs through BeginInvoke so it happens
                        // after Show has finished.
                        var keepTop = dlg.TopMost;
                        dlg.TopMost = true;
                        dlg.BringToFront();
                        dlg.Activate();
                        dlg.TopMost = keepTop;
                        dlg.BringToFront();
                        dlg.Activate();
                        dlg.Focus();
                    }
                    catch { }
                }));

                BeginInvoke((Action)(() =>
                {
                    try { Close(); } catch { }
                }));
            }
        }

        /// <summary>
        /// -1 selects Mission Planner's Home. A value of 0 or more is an index into _baseWaypoints,
        /// not a waypoint number.
        /// </summary>
        private int _currentBaseNativeIndex = -1;
        /// <summary>
        /// Target selection, with the same encoding: -1 for Home, otherwise an index into
        /// _baseWaypoints.
        /// </summary>
        private int _currentTargetNativeIndex = -1;

        /// <summary>
        /// Takes an optional native buffer and creates and owns one when it is null. The
        /// constructor builds the controls, reads the plan, fills both menus and writes both
        /// labels, so a new dialog already reflects the current Flight Plan.
        /// </summary>
        public WaypointShiftDialog(WaypointNativeBuffer nativeBuffer)
        {
            _nativeBuffer = nativeBuffer;
            // The buffer is disposed on close only when this constructor created it. A buffer the
            // caller passed in stays under the caller's control.
            _ownsNativeBuffer = _nativeBuffer == null;
            if (_nativeBuffer == null)
                _nativeBuffer = new WaypointNativeBuffer();

            // The controls must exist before the menus are built and the labels are written below.
            InitializeComponent();

            // These settings override the CenterParent start position set inside
            // InitializeComponent. The show methods then set the final position.
            TopMost = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.Manual;

            // The sync runs before the menus are built, so the first menus already list the
            // current Flight Plan points. On failure they hold only Home(H).
            EnsureSyncedFromGroundStation();

            // Each of these two calls syncs again on its own, so the plan is read three times
            // during construction.
            InitBasePointMenu();
            InitTargetPointMenu();

            SyncBasePointText();
            SyncTargetPointText();
        }

        /// <summary>
        /// Reads Home and the Commands grid into the native buffer and replaces _baseWaypoints with
        /// a new snapshot. It returns true on success. On any failure it returns false, stores the
        /// exception message in _lastGroundStationSyncError and resets both selections to Home. It
        /// shows no UI; RequireFreshGroundStationSnapshot adds the message box.
        /// </summary>
        private bool EnsureSyncedFromGroundStation()
        {
            // The snapshot and the error are cleared first. Any failure below then leaves
            // _baseWaypoints null rather than a stale copy of an earlier plan.
            _baseWaypoints = null;
            _lastGroundStationSyncError = null;

            try
            {
                // Each check below throws, so every failure reaches the single catch and leaves
                // the same reset state.
                if (_nativeBuffer == null)
                    throw new InvalidOperationException("平移原生缓冲区未初始化。");

                DataGridView grid;
                if (!TryGetWaypointGrid(out grid) || grid == null)
                    throw new InvalidOperationException("找不到 Mission Planner Flight Plan 的 Commands 表格。");

                double? homeLat = null;
                double? homeLng = null;
                double? homeAlt = null;

                TryReadHomeLatLngAlt(out homeLat, out homeLng, out homeAlt);

                // All three Home values must be present. TryReadHomeLatLngAlt leaves every value
                // null when the read fails, so a partial Home never reaches SyncFromGrid.
                if (!homeLat.HasValue || !homeLng.HasValue || !homeAlt.HasValue)
                    throw new InvalidOperationException("无法读取合法的 Mission Planner Home；禁止从 WP1 猜测 Home。");

                // The grid rows and the checked Home go to the native buffer in one call. The
                // snapshot read next reflects this call.
                _nativeBuffer.SyncFromGrid(
                    grid,
                    0, 0, 0, 0,
                    homeLat, homeLng, homeAlt
                );

                WaypointNativeBuffer.NativeHeader header;
                WaypointNativeBuffer.NativeWaypoint[] wps;
                _nativeBuffer.GetManagedSnapshot(out header, out wps);

                // The shift logic expects slot 0 of the snapshot to be Home. A mission whose first
                // entry is not flagged as Home is treated as unusable.
                if (wps == null || wps.Length == 0 || wps[0].IsHome == 0)
                    throw new InvalidOperationException("当前任务缺少可用的 Mission Planner Home，不能执行平移。");

                // The snapshot is stored only after the Home check passes, so a non-null
                // _baseWaypoints always starts with a Home entry.
                _baseWaypoints = wps;
                return true;
            }
            catch (Exception ex)
            {
                // After a failed sync the old native indexes may point at a different plan. Both
                // selections therefore fall back to Home (-1), which needs no snapshot.
                _baseWaypoints = null;
                _currentBaseNativeIndex = -1;
                _currentTargetNativeIndex = -1;
                _lastGroundStationSyncError = ex.Message;

                return false;
            }
        }

        /// <summary>
        /// Every shift and every menu opening calls this, so each one works on a snapshot taken
        /// just then. On failure it tells the user and returns false, and nothing is changed.
        /// </summary>
        private bool RequireFreshGroundStationSnapshot()
        {
            if (EnsureSyncedFromGroundStation())
                return true;

            MessageBox.Show(this,
                "无法建立可验证的 Flight Plan 快照，平移未执行。\r\n" + (_lastGroundStationSyncError ?? "未知同步错误。"),
                "平移保护",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return false;
        }

        /// <summary>
        /// Gets the Commands grid of the running flight planner. A missing planner, a missing grid
        /// or a disposed grid gives false, and an exception also clears the cached grid.
        /// </summary>
        private bool TryGetWaypointGrid(out DataGridView grid)
        {
            grid = null;

            try
            {
                var fp = FlightPlanner.instance;
                if (fp == null || fp.Commands == null || fp.Commands.IsDisposed)
                    return false;

                _cachedWpGrid = fp.Commands;
                grid = fp.Commands;
                return true;
            }
            catch
            {
                _cachedWpGrid = null;
                return false;
            }
        }

        /// <summary>
        /// Finds the flight planner control. It returns the cached control while that is alive.
        /// Otherwise it does a depth-first search by type name, first under the main window and
        /// then under every open form, and caches the first match. It returns false with a null
        /// root when nothing matches.
        /// </summary>
        private bool TryGetFlightPlannerRoot(out Control root)
        {
            root = _cachedFlightPlannerRoot;
            if (root != null && !root.IsDisposed)
                return true;

            Control mainRoot = null;
            try
            {
                // When the main instance is not a Control, the cast gives null and the search
                // moves on to the open forms.
                mainRoot = MainV2.instance as Control;
            }
            catch
            {
                mainRoot = null;
            }

            if (mainRoot != null)
            {
                Control found = null;
                FindControlByTypeName(mainRoot, "FlightPlanner", ref found);
                if (found != null)
                {
                    _cachedFlightPlannerRoot = found;
                    root = found;
                    return true;
                }
            }

            // Fallback for when the main window cannot be read or does not contain the control.
            // Forms are searched in the order Application.OpenForms lists them.
            foreach (Form form in Application.OpenForms)
            {
                if (form == null || form.IsDisposed)
                    continue;

                Control found = null;
                FindControlByTypeName(form, "FlightPlanner", ref found);
                if (found != null)
                {
                    _cachedFlightPlannerRoot = found;
                    root = found;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pre-order depth-first search that stops at the first control whose runtime type name
        /// equals typeName, ignoring case. A non-null found on entry ends the call at once, which
        /// is how the loop below stops after a hit. An exception while reading a node's type is
        /// ignored, and its children are still searched.
        /// </summary>
        private static void FindControlByTypeName(Control node, string typeName, ref Control found)
        {
            if (found != null || node == null)
                return;

            try
            {
                if (string.Equals(node.GetType().Name, typeName, StringComparison.OrdinalIgnoreCase))
                {
                    found = node;
                    return;
                }
            }
            catch { }

            foreach (Control c in node.Controls)
            {
                FindControlByTypeName(c, typeName, ref found);
                if (found != null)
                    return;
            }
        }

        /// <summary>
        /// Walks the whole control tree and keeps the grid that looks most like a waypoint table.
        /// Latitude, longitude and altitude columns each add one to the score, and a grid needs at
        /// least 2. Example: a grid with Lat and Alt columns scores 2 and qualifies, while one with
        /// only Alt scores 1 and is skipped. Among qualifying grids, one with more columns replaces
        /// the current best; on equal counts the first found stays.
        /// </summary>
        private static void FindBestWaypointGrid(Control node, ref DataGridView best)
        {
            if (node == null)
                return;

            var dgv = node as DataGridView;
            if (dgv != null)
            {
                int score = 0;
                if (FindColumnIndex(dgv, "lat", "纬", "纬度", "latitude") >= 0) score++;
                if (FindColumnIndex(dgv, "lng", "long", "经", "经度", "longitude") >= 0) score++;
                if (FindColumnIndex(dgv, "alt", "高度", "altitude") >= 0) score++;

                if (score >= 2)
                {
                    if (best == null)
                        best = dgv;
                    else
                    {
                        if (dgv.Columns.Count > best.Columns.Count)
                            best = dgv;
                    }
                }
            }

            foreach (Control c in node.Controls)
                FindBestWaypointGrid(c, ref best);
        }

        /// <summary>
        /// Gives the first DataGridView in pre-order, or leaves found null when the tree holds
        /// none.
        /// </summary>
        private static void FindFirstDataGridView(Control node, ref DataGridView found)
        {
            if (found != null || node == null)
                return;

            var dgv = node as DataGridView;
            if (dgv != null)
            {
                found = dgv;
                return;
            }

            foreach (Control c in node.Controls)
            {
                FindFirstDataGridView(c, ref found);
                if (found != null)
                    return;
            }
        }

        /// <summary>
        /// Reads a number from the first text box or numeric box under the flight planner whose
        /// name or text contains one of the keywords. It returns false, with value 0, when the
        /// planner, the control or a parsable value is missing.
        /// </summary>
        private bool TryReadPlannerDouble(string key1, string key2, string key3, out double value)
        {
            value = 0.0;

            Control root;
            if (!TryGetFlightPlannerRoot(out root) || root == null)
                return false;

            Control target = null;
            FindControlByKeywords(root, key1, key2, key3, ref target);
            if (target == null)
                return false;

            var tb = target as TextBox;
            if (tb != null)
            {
                string raw = tb.Text ?? string.Empty;
                raw = raw.Trim();
                // Both the full-width and the ASCII comma become a dot before parsing, so "12,5"
                // reads as 12.5. Text with a comma as thousands separator, such as "1,234.5",
                // becomes "1.234.5" and does not parse.
                raw = raw.Replace("，", ".").Replace(",", ".");

                double v;
                if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                {
                    value = v;
                    return true;
                }
            }

            var nud = target as NumericUpDown;
            if (nud != null)
            {
                // The decimal value is formatted with the invariant culture and parsed back, so
                // both control kinds go through the same comma handling.
                string raw = nud.Value.ToString(CultureInfo.InvariantCulture);
                raw = (raw ?? string.Empty).Trim();
                raw = raw.Replace("，", ".").Replace(",", ".");

                double v;
                if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                {
                    value = v;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the Mission Planner main window when it is a live Form, and null otherwise.
        /// Callers then show windows without an owner.
        /// </summary>
        private static Form GetMpOwner()
        {
            try
            {
                var f = MainV2.instance as Form;
                if (f != null && !f.IsDisposed) return f;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// This method reloads the auth state and requires the strict revocation check in every
        /// success path. The AppDomain flag set after login can stand in for IsLoggedIn, but it
        /// never skips the revocation check. Exceptions count as locked.
        /// </summary>
        private static bool EnsureUnlockedOrPromptLogin(IWin32Window owner)
        {
            // Fresh state check, used after the bootstrap call and after the login dialog. The
            // login state and the strict business check must both be true.
            Func<bool> hasToken = delegate
            {
                try
                {
                    QuantumAuthState.Reload();
                    return QuantumAuthState.IsLoggedIn
                        && QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner);
                }
                catch
                {
                    return false;
                }
            };

            try
            {
                try
                {
                    QuantumAuthState.Reload();
                    // Only a boxed bool that is true counts. A missing value or a value of another
                    // type is treated as false.
                    var postLoginUnlocked = AppDomain.CurrentDomain.GetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN") as bool?;
                    if (QuantumAuthState.IsLoggedIn || (postLoginUnlocked ?? false))
                    {
                        if (QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner))
                        {
                            _unlocked = true;
                            return true;
                        }
                    }
                }
                catch { }

                // The bootstrap call may create or restore a token. For that reason the state is
                // read again through hasToken before a login prompt is shown.
                try { ZentaTia.Protect.ZentaTiaBootstrap.EnsureOnce(owner); } catch { }
                if (hasToken())
                {
                    _unlocked = true;
                    return true;
                }

                // If the login prompt has to be deferred, the method returns false without showing
                // any UI. The caller then simply does not open the tool.
                if (QuantumAccessGate.ShouldDeferInteractiveLoginPrompt())
                    return false;

                try
                {
                    // The login form is disposed when the using block ends, whatever its result.
                    using (var dlg = new QuantumLoginForm())
                    {
                        dlg.StartPosition = FormStartPosition.CenterParent;
                        var ownerCtrl = owner as Control;
                        // The login form is centered on the owner only when the owner is a control
                        // with a live window handle. Otherwise it is shown without an owner.
                        if (owner != null && ownerCtrl != null && ownerCtrl.IsHandleCreated)
                            dlg.ShowDialog(owner);
                        else
                            dlg.ShowDialog();
                    }
                }
                catch { }

                // This gives the result of a fresh check after the login dialog closes. Cancelling
                // the dialog therefore leaves the tool locked.
                return _unlocked = hasToken();
            }
            catch
            {
                // Any exception that escapes the inner catches leaves the tool locked.
                _unlocked = false;
                return false;
            }
        }

        /// <summary>
        /// Opens or raises the shared tool window after the unlock check. A locked result returns
        /// without creating anything.
        /// </summary>
        public static void ShowToolWindow(WaypointNativeBuffer nativeBuffer = null)
        {
            var owner = GetMpOwner();
            if (!EnsureUnlockedOrPromptLogin(owner)) return;

            // There is one shared instance. A new one is created only when none exists or the old
            // one has been disposed, so the nativeBuffer argument is used only in that case.
            if (_toolInstance == null || _toolInstance.IsDisposed)
                _toolInstance = new WaypointShiftDialog(nativeBuffer);

            // A window that is already visible is only raised. Position and owner are not applied
            // again.
            if (_toolInstance.Visible)
            {
                _toolInstance.BringToFront();
                _toolInstance.Activate();
                return;
            }

            // These settings and the centered start position apply only when the window is not yet
            // visible.
            _toolInstance.ShowInTaskbar = true;
            _toolInstance.TopMost = false;
            _toolInstance.StartPosition = FormStartPosition.CenterScreen;

            if (owner != null)
                _toolInstance.Show(owner);
            else
                _toolInstance.Show();

            // The raise runs after Show has finished. The static field is read again when the
            // callback runs, so a window that was closed in between is skipped.
            _toolInstance.BeginInvoke((Action)(() =>
            {
                try
                {
                    if (_toolInstance == null || _toolInstance.IsDisposed) return;
                    var keepTop = _toolInstance.TopMost;
                    _toolInstance.TopMost = true;
                    _toolInstance.BringToFront();
                    _toolInstance.Activate();
                    _toolInstance.TopMost = keepTop;
                    _toolInstance.BringToFront();
                    _toolInstance.Activate();
                    _toolInstance.Focus();
                }
                catch { }
            }));
        }

        /// <summary>
        /// Overload for a decimal target. It formats the target with the chosen decimals and
        /// rounding, parses the text back to double, and opens the window with both.
        /// </summary>
        public static WaypointShiftDialog ShowToolWindowWithCoordinateTarget(Form ownerOverride, decimal targetLat, decimal targetLon, int outDecimals, bool roundOutput, WaypointNativeBuffer nativeBuffer = null, Point? manualLocation = null)
        {
            // The decimal target is first formatted with the chosen decimals and rounding, then
            // parsed back. This way the double that is passed on matches the text that goes into
            // the fields. It returns null before any window opens if the text cannot be parsed.
            string targetLatText = CoordinateConversionService.FormatDecimalFixed(targetLat, outDecimals, roundOutput);
            string targetLonText = CoordinateConversionService.FormatDecimalFixed(targetLon, outDecimals, roundOutput);
            double parsedLat;
            double parsedLon;
            if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(targetLatText, out parsedLat) || !CommercialHighPrecisionMath.TryParseCanonicalDouble(targetLonText, out parsedLon))
                return null;

            return ShowToolWindowWithCoordinateTarget(ownerOverride, parsedLat, parsedLon, outDecimals, roundOutput, targetLatText, targetLonText, nativeBuffer, manualLocation);
        }

        /// <summary>
        /// Overload that takes decimal values and optional texts. A supplied text wins over the
        /// decimal value, which is used only to fill a blank text.
        /// </summary>
        public static WaypointShiftDialog ShowToolWindowWithCoordinateTarget(Form ownerOverride, decimal targetLat, decimal targetLon, int outDecimals, bool roundOutput, string targetLatText, string targetLonText, WaypointNativeBuffer nativeBuffer = null, Point? manualLocation = null)
        {
            // Blank text is rebuilt from the decimal value, so the text and the number always
            // agree.
            if (string.IsNullOrWhiteSpace(targetLatText))
                targetLatText = CoordinateConversionService.FormatDecimalFixed(targetLat, outDecimals, roundOutput);

            if (string.IsNullOrWhiteSpace(targetLonText))
                targetLonText = CoordinateConversionService.FormatDecimalFixed(targetLon, outDecimals, roundOutput);

            double parsedLat;
            double parsedLon;
            // The doubles passed on come from the texts, not from the decimal arguments, so both
            // agree with what the fields will show.
            if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(targetLatText, out parsedLat) || !CommercialHighPrecisionMath.TryParseCanonicalDouble(targetLonText, out parsedLon))
                return null;

            return ShowToolWindowWithCoordinateTarget(ownerOverride, parsedLat, parsedLon, outDecimals, roundOutput, targetLatText, targetLonText, nativeBuffer, manualLocation);
        }

        /// <summary>
        /// Opens or raises the tool window and fills the target fields. It returns null when the
        /// unlock check fails and the shared instance otherwise.
        /// </summary>
        public static WaypointShiftDialog ShowToolWindowWithCoordinateTarget(Form ownerOverride, double targetLat, double targetLon, int outDecimals, bool roundOutput, string targetLatText, string targetLonText, WaypointNativeBuffer nativeBuffer = null, Point? manualLocation = null)
        {
            var dlg = ShowToolWindowOwnedBy(ownerOverride, nativeBuffer, manualLocation);
            if (dlg == null) return null;

            Action apply = delegate
            {
                dlg.ApplyCoordinateTargetFromConverter(targetLat, targetLon, outDecimals, roundOutput, targetLatText, targetLonText);
            };

            try
            {
                // Once the handle exists, the fields are filled through BeginInvoke, so this runs
                // after the activation already queued by ShowToolWindowOwnedBy. Without a handle,
                // or if posting throws, the fields are filled right away.
                if (dlg.IsHandleCreated)
                    dlg.BeginInvoke(apply);
                else
                    apply();
            }
            catch
            {
                try { apply(); } catch { }
            }

            return dlg;
        }

        /// <summary>
        /// Writes a target that comes from outside into the decimal fields, the decimals box and
        /// the rounding flag, then moves focus to the latitude field. Each control is checked for
        /// null before use.
        /// </summary>
        private void ApplyCoordinateTargetFromConverter(double targetLat, double targetLon, int outDecimals, bool roundOutput, string targetLatText, string targetLonText)
        {
            // Decimals are clamped to 0..MaxHighPrecisionDecimals. For example, -2 becomes 0 and
            // 150 becomes 100.
            if (outDecimals < 0) outDecimals = 0;
            if (outDecimals > MaxHighPrecisionDecimals) outDecimals = MaxHighPrecisionDecimals;

            // A blank text falls back to the double in round-trip "R" format, which parses back to
            // the same double.
            if (_txtLatDec != null)
                _txtLatDec.Text = string.IsNullOrWhiteSpace(targetLatText) ? targetLat.ToString("R", CultureInfo.InvariantCulture) : targetLatText.Trim();
            if (_txtLonDec != null)
                _txtLonDec.Text = string.IsNullOrWhiteSpace(targetLonText) ? targetLon.ToString("R", CultureInfo.InvariantCulture) : targetLonText.Trim();
            if (_txtDecimals != null)
                _txtDecimals.Text = outDecimals.ToString(CultureInfo.InvariantCulture);
            if (_chkRoundOutput != null)
                _chkRoundOutput.Checked = roundOutput;

            // The degree, minute and second boxes are cleared, so the decimal fields are the only
            // filled form of the target.
            if (_txtLatDeg != null) _txtLatDeg.Text = string.Empty;
            if (_txtLatMin != null) _txtLatMin.Text = string.Empty;
            if (_txtLatSec != null) _txtLatSec.Text = string.Empty;
            if (_txtLonDeg != null) _txtLonDeg.Text = string.Empty;
            if (_txtLonMin != null) _txtLonMin.Text = string.Empty;
            if (_txtLonSec != null) _txtLonSec.Text = string.Empty;

            try
            {
                // Focus and z-order failures are ignored, since the fields are already filled.
                if (_txtLatDec != null) _txtLatDec.Focus();
                if (_btnShiftDec != null) _btnShiftDec.BringToFront();
            }
            catch { }
        }

        /// <summary>
        /// Opens or raises the shared window with an optional owner and location. It returns null
        /// when the unlock check fails and the shared instance otherwise. An already visible window
        /// is only raised; its location and owner are not changed.
        /// </summary>
        public static WaypointShiftDialog ShowToolWindowOwnedBy(Form ownerOverride, WaypointNativeBuffer nativeBuffer = null, Point? manualLocation = null)
        {
            var owner = ownerOverride ?? GetMpOwner();
            if (!EnsureUnlockedOrPromptLogin(owner)) return null;

            if (_toolInstance == null || _toolInstance.IsDisposed)
                _toolInstance = new WaypointShiftDialog(nativeBuffer);
            if (_toolInstance.Visible)
            {
                _toolInstance.BringToFront();
                _toolInstance.Activate();
                return _toolInstance;
            }

            _toolInstance.ShowInTaskbar = true;
            _toolInstance.TopMost = false;
            // manualLocation takes effect only when the window is being shown now. An already
            // visible window keeps its place.
            if (manualLocation.HasValue)
            {
                _toolInstance.StartPosition = FormStartPosition.Manual;
                _toolInstance.Location = manualLocation.Value;
            }
            else
            {
                _toolInstance.StartPosition = FormStartPosition.CenterScreen;
            }
            if (owner != null)
                _toolInstance.Show(owner);
            else
                _toolInstance.Show();

            // Unlike ShowToolWindow, this raise does not toggle TopMost. It only brings the window
            // forward and focuses it.
            _toolInstance.BeginInvoke((Action)(() =>
            {
                try
                {
                    _toolInstance.BringToFront();
                    _toolInstance.Activate();
                    _toolInstance.Focus();
                }
                catch { }
            }));

            return _toolInstance;
        }

        /// <summary>
        /// Depth-first search for the first TextBox or NumericUpDown whose lowercased Name or Text
        /// contains any non-empty keyword. Example: keyword "Lat" matches a text box named
        /// "homeLat". A matching control of another type does not end the search, and its children
        /// are searched too.
        /// </summary>
        private static void FindControlByKeywords(Control node, string k1, string k2, string k3, ref Control found)
        {
            if (found != null || node == null)
                return;

            string name = "";
            string text = "";

            try { name = (node.Name ?? "").ToLowerInvariant(); }
            catch { name = ""; }

            try { text = (node.Text ?? "").ToLowerInvariant(); }
            catch { text = ""; }

            string kw1 = (k1 ?? "").ToLowerInvariant();
            string kw2 = (k2 ?? "").ToLowerInvariant();
            string kw3 = (k3 ?? "").ToLowerInvariant();

            bool match = false;
            if (kw1.Length > 0)
            {
                if (name.Contains(kw1) || text.Contains(kw1)) match = true;
            }

            if (!match && kw2.Length > 0)
            {
                if (name.Contains(kw2) || text.Contains(kw2)) match = true;
            }

            if (!match && kw3.Length > 0)
            {
                if (name.Contains(kw3) || text.Contains(kw3)) match = true;
            }

            if (match)
            {
                if (node is TextBox || node is NumericUpDown)
                {
                    found = node;
                    return;
                }
            }

            foreach (Control c in node.Controls)
            {
                FindControlByKeywords(c, k1, k2, k3, ref found);
                if (found != null)
                    return;
            }
        }

        /// <summary>
        /// Returns the index of the first column whose name, header text or DataPropertyName
        /// contains any keyword, ignoring case. Columns form the outer loop, so column order
        /// decides. Example: with columns "Alt" then "Lat" and keywords ("lat", "alt"), the result
        /// is 0. It returns -1 for a null grid, null keywords or no match, and empty keywords are
        /// skipped.
        /// </summary>
        private static int FindColumnIndex(DataGridView grid, params string[] keywords)
        {
            if (grid == null || keywords == null)
                return -1;

            for (int i = 0; i < grid.Columns.Count; i++)
            {
                var col = grid.Columns[i];

                string name = (col.Name ?? "").ToLowerInvariant();
                string header = (col.HeaderText ?? "").ToLowerInvariant();
                string data = (col.DataPropertyName ?? "").ToLowerInvariant();

                for (int k = 0; k < keywords.Length; k++)
                {
                    string key = (keywords[k] ?? "").ToLowerInvariant();
                    if (key.Length == 0)
                        continue;

                    if (name.Contains(key) || header.Contains(key) || data.Contains(key))
                        return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads Home through MpHomeSafetyGuard. All three outputs are set together or all stay
        /// null, and exceptions are swallowed.
        /// </summary>
        private static void TryReadHomeLatLngAlt(out double? lat, out double? lng, out double? alt)
        {
            lat = null;
            lng = null;
            alt = null;

            try
            {
                PointLatLngAlt home;
                if (MpHomeSafetyGuard.TryReadCurrentHome(out home) && home != null)
                {
                    lat = home.Lat;
                    lng = home.Lng;
                    alt = home.Alt;
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the decimals, disposes an owned buffer, then lets the base class finish. Each step
        /// ignores its own exceptions, so the later steps still run.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The decimals setting is saved on close as well as on Leave, so a value typed just
            // before closing is not lost.
            try { PrecisionPreferenceStore.SaveWaypointShiftDecimals(GetDecimals()); } catch { }
            try
            {
                // A buffer passed in by the caller is left alone, because the caller still
                // controls it.
                if (_ownsNativeBuffer && _nativeBuffer != null)
                    _nativeBuffer.Dispose();
            }
            catch { }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The layout uses fixed pixels with scaling off, and the size is locked by setting
        /// MinimumSize = MaximumSize. Example with ClientSize 695: inputX = 38+54+14 = 106,
        /// inputRight = 695-38-120 = 537, main input width = max(240, 537-14-106) = 417.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            AutoScaleMode = AutoScaleMode.None;

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            ControlBox = true;
            ClientSize = new Size(695, 544);
            MinimumSize = Size;
            MaximumSize = Size;

            StartPosition = FormStartPosition.CenterParent;
            Text = "航线平移";
            BackColor = Color.FromArgb(38, 39, 40);

            DoubleBuffered = true;

            Color textColor = Color.White;
            Color actionColor = Color.FromArgb(173, 208, 45);
            Color inputColor = Color.FromArgb(67, 68, 69);

            Font uiFont = new Font("Microsoft YaHei", 10.5f, FontStyle.Regular);
            Font uiFontSmall = new Font("Microsoft YaHei", 10.0f, FontStyle.Regular);

            int leftCol = 38;
            int rightMargin = 38;

            int labelW = 54;
            int rowH = 30;
            int rowGap = 14;

            int dropW = 36;
            int shiftW = 120;
            int shiftH = 34;

            int inputX = leftCol + labelW + 14;
            int totalRight = ClientSize.Width - rightMargin;
            int inputRight = totalRight - shiftW;
            int mainInputW = Math.Max(240, inputRight - 14 - inputX);
            int y = 24;

            Label lblShiftMode = MakeLabel("模式", leftCol, y, labelW, rowH, textColor, uiFont);
            _rdoRigidShift = new RadioButton
            {
                Text = "刚体平移",
                Location = new Point(inputX, y + 3),
                Size = new Size(104, rowH),
                BackColor = BackColor,
                ForeColor = Color.White,
                Checked = true,
                TabStop = true,
                Font = uiFontSmall
            };
            _rdoSinglePointShift = new RadioButton
            {
                Text = "单点平移",
                Location = new Point(inputX + 112, y + 3),
                Size = new Size(104, rowH),
                BackColor = BackColor,
                ForeColor = Color.White,
                Checked = false,
                TabStop = true,
                Font = uiFontSmall
            };
            _lblShiftModeHint = MakeLabel("移动整条航线并保持原有刚体关系", inputX + 226, y, Math.Max(180, inputRight - 12 - (inputX + 226)), rowH, Color.FromArgb(205, 205, 205), uiFontSmall);
            _rdoRigidShift.CheckedChanged += OnShiftModeChanged;
            _rdoSinglePointShift.CheckedChanged += OnShiftModeChanged;

            y += rowH + rowGap;

            Label lblBase = MakeLabel("基点", leftCol, y, labelW, rowH, textColor, uiFont);
            _txtBasePoint = MakeBox(inputX, y, mainInputW - dropW, rowH, inputColor, uiFont);
            _txtBasePoint.ReadOnly = true;

            _btnBaseDrop = new DropDownArrowButton
            {
                Location = new Point(inputX + (mainInputW - dropW), y),
                Size = new Size(dropW, rowH),
                BackColor = inputColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                TabStop = false
            };
            _btnBaseDrop.FlatAppearance.BorderSize = 0;
            _btnBaseDrop.Click += OnBaseDropClick;

            _btnShiftDec = new RoundButton
            {
                Text = "平移",
                Location = new Point(inputRight, y - 1),
                Size = new Size(shiftW, shiftH),
                BackColor = actionColor,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                CornerRadius = 999,
                TabStop = false,
                Font = uiFont
            };
            _btnShiftDec.FlatAppearance.BorderSize = 0;
            _btnShiftDec.Click += OnShiftByLatLonClick;

            y += rowH + rowGap;

            Label lblLatDec = MakeLabel("纬度", leftCol, y, labelW, rowH, textColor, uiFont);

            int decimalsBoxW = 40;
            int decimalsLabelW = 52;
            int bitsLabelW = 40;
            int controlsW = decimalsBoxW + 6 + decimalsLabelW + 10 + bitsLabelW;
            int controlsLeft = inputRight - 12 - controlsW;
            int latInputRight = controlsLeft - 12;

            _txtLatDec = MakeBox(inputX, y, Math.Max(240, latInputRight - inputX), rowH, inputColor, uiFont);

            Label lblDecimalsLbl = MakeLabel("保留", controlsLeft, y, decimalsBoxW, rowH, textColor, uiFont);
            _txtDecimals = MakeBox(controlsLeft + decimalsBoxW + 6, y, decimalsLabelW, rowH, inputColor, uiFont);
            _txtDecimals.Text = PrecisionPreferenceStore.LoadWaypointShiftDecimals().ToString(CultureInfo.InvariantCulture);
            _txtDecimals.Leave += delegate { PrecisionPreferenceStore.SaveWaypointShiftDecimals(GetDecimals()); };

            Label lblBitsLbl = MakeLabel("位数", controlsLeft + decimalsBoxW + 6 + decimalsLabelW + 10, y, bitsLabelW, rowH, textColor, uiFont);

            _chkRoundOutput = new CheckBox
            {
                Text = "基准点四舍五入",
                Location = new Point(inputRight, y + 4),
                Size = new Size(shiftW, rowH),
                BackColor = BackColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                Checked = false,
                Font = uiFontSmall
            };

            y += rowH + rowGap;

            Label lblLonDec = MakeLabel("经度", leftCol, y, labelW, rowH, textColor, uiFont);
            _txtLonDec = MakeBox(inputX, y, mainInputW, rowH, inputColor, uiFont);

            y += rowH + rowGap;

            Label lblLatDMS = MakeLabel("纬度", leftCol, y, labelW, rowH, textColor, uiFont);
            int degW = 92;
            int gapW = 26;

            _txtLatDeg = MakeBox(inputX, y, degW, rowH, inputColor, uiFont);
            Label lblDeg1 = MakeLabel("°", inputX + degW + 6, y, 16, rowH, textColor, uiFontSmall);

            _txtLatMin = MakeBox(inputX + degW + gapW, y, degW, rowH, inputColor, uiFont);
            Label lblMin1 = MakeLabel("'", inputX + degW + gapW + degW + 6, y, 16, rowH, textColor, uiFontSmall);

            _txtLatSec = MakeBox(inputX + (degW + gapW) * 2, y, degW, rowH, inputColor, uiFont);
            Label lblSec1 = MakeLabel("''", inputX + (degW + gapW) * 2 + degW + 6, y, 20, rowH, textColor, uiFontSmall);

            y += rowH + rowGap;

            Label lblLonDMS = MakeLabel("经度", leftCol, y, labelW, rowH, textColor, uiFont);

            _txtLonDeg = MakeBox(inputX, y, degW, rowH, inputColor, uiFont);
            Label lblDeg2 = MakeLabel("°", inputX + degW + 6, y, 16, rowH, textColor, uiFontSmall);

            _txtLonMin = MakeBox(inputX + degW + gapW, y, degW, rowH, inputColor, uiFont);
            Label lblMin2 = MakeLabel("'", inputX + degW + gapW + degW + 6, y, 16, rowH, textColor, uiFontSmall);

            _txtLonSec = MakeBox(inputX + (degW + gapW) * 2, y, degW, rowH, inputColor, uiFont);
            Label lblSec2 = MakeLabel("''", inputX + (degW + gapW) * 2 + degW + 6, y, 20, rowH, textColor, uiFontSmall);

            y += rowH + 22;

            Label lblBearing = MakeLabel("方位角", leftCol, y, labelW + 10, rowH, textColor, uiFont);
            int bearingInputW = Math.Max(240, inputRight - 14 - inputX);
            _txtBearing = MakeBox(inputX, y, bearingInputW, rowH, inputColor, uiFont);

            _btnShiftBearing = new RoundButton
            {
                Text = "平移",
                Location = new Point(inputRight, y - 1),
                Size = new Size(shiftW, shiftH),
                BackColor = actionColor,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                CornerRadius = 999,
                TabStop = false,
                Font = uiFont
            };
            _btnShiftBearing.FlatAppearance.BorderSize = 0;
            _btnShiftBearing.Click += OnShiftByBearingClick;

            y += rowH + rowGap;

            Label lblDist = MakeLabel("距离", leftCol, y, labelW + 10, rowH, textColor, uiFont);
            _txtDistance = MakeBox(inputX, y, bearingInputW, rowH, inputColor, uiFont);

            y += rowH + 26;

            Label lblBasePt = MakeLabel("基点", leftCol, y, labelW, rowH, textColor, uiFont);
            int bottomInputW = Math.Max(240, inputRight - 14 - inputX);

            _txtBasePointBottom = MakeBox(inputX, y, bottomInputW - dropW, rowH, inputColor, uiFont);
            _txtBasePointBottom.ReadOnly = true;

            _btnBaseDropBottom = new DropDownArrowButton
            {
                Location = new Point(inputX + (bottomInputW - dropW), y),
                Size = new Size(dropW, rowH),
                BackColor = inputColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                TabStop = false
            };
            _btnBaseDropBottom.FlatAppearance.BorderSize = 0;
            _btnBaseDropBottom.Click += OnBaseDropClick;

            _btnShiftByPick = new RoundButton
            {
                Text = "平移",
                Location = new Point(inputRight, y - 1),
                Size = new Size(shiftW, shiftH),
                BackColor = actionColor,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                CornerRadius = 999,
                TabStop = false,
                Font = uiFont
            };
            _btnShiftByPick.FlatAppearance.BorderSize = 0;
            _btnShiftByPick.Click += OnShiftBySelectedPointClick;

            y += rowH + rowGap;

            Label lblTargetPt = MakeLabel("指定点", leftCol, y, labelW, rowH, textColor, uiFont);
            _txtTargetPoint = MakeBox(inputX, y, bottomInputW - dropW, rowH, inputColor, uiFont);
            _txtTargetPoint.ReadOnly = true;

            _btnTargetDrop = new DropDownArrowButton
            {
                Location = new Point(inputX + (bottomInputW - dropW), y),
                Size = new Size(dropW, rowH),
                BackColor = inputColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                TabStop = false
            };
            _btnTargetDrop.FlatAppearance.BorderSize = 0;
            _btnTargetDrop.Click += OnTargetDropClick;

            Controls.AddRange(new Control[]
            {
                lblShiftMode, _rdoRigidShift, _rdoSinglePointShift, _lblShiftModeHint,
                lblBase, _txtBasePoint, _btnBaseDrop, _btnShiftDec,
                lblLatDec, _txtLatDec, lblDecimalsLbl, _txtDecimals, lblBitsLbl, _chkRoundOutput,
                lblLonDec, _txtLonDec,
                lblLatDMS, _txtLatDeg, lblDeg1, _txtLatMin, lblMin1, _txtLatSec, lblSec1,
                lblLonDMS, _txtLonDeg, lblDeg2, _txtLonMin, lblMin2, _txtLonSec, lblSec2,
                lblBearing, _txtBearing, _btnShiftBearing, lblDist, _txtDistance,
                lblBasePt, _txtBasePointBottom, _btnBaseDropBottom, _btnShiftByPick,
                lblTargetPt, _txtTargetPoint, _btnTargetDrop
            });

            ResumeLayout(false);
        }

        /// <summary>
        /// Only the single-point button decides the mode. When that button is missing, the mode
        /// counts as rigid.
        /// </summary>
        private bool IsSinglePointShiftMode()
        {
            return _rdoSinglePointShift != null && _rdoSinglePointShift.Checked;
        }

        /// <summary>
        /// Handles CheckedChanged from both mode buttons and does nothing while either button is
        /// still null.
        /// </summary>
        private void OnShiftModeChanged(object sender, EventArgs e)
        {
            if (_rdoRigidShift == null || _rdoSinglePointShift == null)
                return;

            // Only the title, the hint and the base menu depend on the mode. The shift itself
            // reads IsSinglePointShiftMode again at click time.
            if (IsSinglePointShiftMode())
            {
                Text = "航点平移 - 单点";
                if (_lblShiftModeHint != null)
                    _lblShiftModeHint.Text = "只移动当前选择的 Home 或 WP，其他点保持不变";
            }
            else
            {
                Text = "航线平移";
                if (_lblShiftModeHint != null)
                    _lblShiftModeHint.Text = "移动整条航线并保持原有刚体关系";
            }

            // This handler runs for both radio buttons, so it can run twice per switch. The
            // rebuild only re-lists the points and checks the stored selection, so running it
            // twice is harmless.
            RebuildBaseMenuPreserveSelection();
            SyncBasePointText();
        }

        /// <summary>
        /// Syncs again, disposes the old target menu and builds a new one from Home plus each
        /// non-Home snapshot entry.
        /// </summary>
        private void InitTargetPointMenu()
        {
            EnsureSyncedFromGroundStation();

            if (_ctxTargetMenu != null)
            {
                // Disposal errors are ignored, so a new menu is always built.
                try { _ctxTargetMenu.Dispose(); } catch { }
            }

            _ctxTargetMenu = new ContextMenuStrip { ShowImageMargin = false };
            // A menu item's Tag holds an index into _baseWaypoints, with -1 meaning Mission
            // Planner's Home. Snapshot entries flagged as Home are skipped, so Home appears only
            // once.
            AddTargetMenuItem("Home(H)", -1);

            if (_baseWaypoints != null && _baseWaypoints.Length > 0)
            {
                for (int i = 0; i < _baseWaypoints.Length; i++)
                {
                    var wp = _baseWaypoints[i];
                    if (wp.IsHome != 0) continue;

                    int idx = wp.Index;
                    // Points with no positive Index are listed by their position in the snapshot.
                    // Example: "WP? (3)". They can be chosen, but the shift handlers reject them.
                    string text = (idx > 0) ? ("WP" + idx) : ("WP? (" + i + ")");
                    AddTargetMenuItem(text, i);
                }
            }
        }

        /// <summary>
        /// Refills the existing target menu from the snapshot already held, without reading the
        /// plan again, and refreshes the target label. OnTargetDropClick takes a fresh snapshot
        /// before calling this.
        /// </summary>
        private void RebuildTargetMenuPreserveSelection()
        {
            if (_ctxTargetMenu != null)
            {
                try { _ctxTargetMenu.Items.Clear(); }
                catch { }
            }
            else
            {
                _ctxTargetMenu = new ContextMenuStrip { ShowImageMargin = false };
            }

            // An index beyond the new snapshot falls back to Home. An index still in range is
            // kept, even if the plan now has a different point in that slot.
            if (_currentTargetNativeIndex >= 0)
            {
                if (_baseWaypoints == null || _currentTargetNativeIndex >= _baseWaypoints.Length)
                    _currentTargetNativeIndex = -1;
            }

            AddTargetMenuItem("Home(H)", -1);

            if (_baseWaypoints != null && _baseWaypoints.Length > 0)
            {
                for (int i = 0; i < _baseWaypoints.Length; i++)
                {
                    var wp = _baseWaypoints[i];
                    if (wp.IsHome != 0) continue;

                    int idx = wp.Index;
                    string text = (idx > 0) ? ("WP" + idx) : ("WP? (" + i + ")");
                    AddTargetMenuItem(text, i);
                }
            }

            SyncTargetPointText();
        }

        /// <summary>
        /// The boxed int in Tag is read back by OnTargetPointMenuItemClick to set the selection.
        /// </summary>
        private void AddTargetMenuItem(string text, int nativeIndex)
        {
            var item = new ToolStripMenuItem(text)
            {
                Tag = nativeIndex
            };
            item.Click += OnTargetPointMenuItemClick;
            _ctxTargetMenu.Items.Add(item);
        }

        private void OnTargetDropClick(object sender, EventArgs e)
        {
            // The snapshot is taken again before the menu is shown, so the list matches the Flight
            // Plan as it is now.
            if (!RequireFreshGroundStationSnapshot()) return;

            RebuildTargetMenuPreserveSelection();

            if (_ctxTargetMenu == null || _ctxTargetMenu.Items.Count == 0) return;
            // Opens the menu under the arrow button, aligned with its left edge.
            _ctxTargetMenu.Show(_btnTargetDrop, new Point(0, _btnTargetDrop.Height));
        }

        /// <summary>
        /// Stores the clicked item's index as the target selection. Items whose Tag is not an int
        /// are ignored.
        /// </summary>
        private void OnTargetPointMenuItemClick(object sender, EventArgs e)
        {
            var item = sender as ToolStripMenuItem;
            if (item == null) return;

            object tag = item.Tag;
            if (!(tag is int)) return;

            int nativeIdx = (int)tag;
            _currentTargetNativeIndex = nativeIdx;

            SyncTargetPointText();
        }

        /// <summary>
        /// Shifts between two plan points chosen in the menus. The selections become point numbers,
        /// 0 for Home and otherwise the entry's Index. They go to one of two WaypointShiftService
        /// calls, chosen by the mode at click time. Any exception is shown as an error message.
        /// </summary>
        private void OnShiftBySelectedPointClick(object sender, EventArgs e)
        {
            try
            {
                // The snapshot is refreshed first. The selected native indexes below are then
                // checked against the same snapshot the shift will use.
                if (!RequireFreshGroundStationSnapshot()) return;

                // GetDecimals also saves the value it returns, even when the shift is cancelled
                // afterwards.
                int outDec = GetDecimals();
                if (!ConfirmMpPrecisionRiskIfNeeded(outDec)) return;

                // 基点编号：
                // _currentBaseNativeIndex == -1 代表 Home → 固定航点编号 0
                // _currentBaseNativeIndex >= 0 代表 WP → 取 native waypoint 内的 wp.index
                int basePointNo = 0;

                // Home maps to point number 0. A waypoint maps to its own Index. Index 0 or below
                // is refused, so a waypoint can never be mistaken for Home.
                if (_currentBaseNativeIndex >= 0)
                {
                    if (_baseWaypoints == null ||
                        _currentBaseNativeIndex >= _baseWaypoints.Length)
                    {
                        MessageBox.Show(this,
                            "基点选择无效。",
                            "输入错误",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // Example: selecting slot 3 whose Index is 2 gives basePointNo 2.
                    int idx = _baseWaypoints[_currentBaseNativeIndex].Index;
                    if (idx <= 0)
                    {
                        MessageBox.Show(this,
                            "基点航点编号无效。",
                            "输入错误",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    basePointNo = idx;
                }

                // 指定点编号：
                // _currentTargetNativeIndex == -1 代表 Home → 固定航点编号 0
                // _currentTargetNativeIndex >= 0 代表 WP → 取 native waypoint 内的 wp.index
                // 若 target 选 Home(H)，不做额外限制
                int targetPointNo = 0;

                if (_currentTargetNativeIndex >= 0)
                {
                    if (_baseWaypoints == null ||
                        _currentTargetNativeIndex >= _baseWaypoints.Length)
                    {
                        MessageBox.Show(this,
                            "指定点选择无效。",
                            "输入错误",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // The target follows the same rule as the base: a slot index goes in, the plan
                    // Index comes out, and an Index of 0 or below is refused.
                    int idx = _baseWaypoints[_currentTargetNativeIndex].Index;
                    if (idx <= 0)
                    {
                        MessageBox.Show(this,
                            "指定点航点编号无效。",
                            "输入错误",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    targetPointNo = idx;
                }

                // Both services take point numbers, not coordinates. Base and target are both
                // looked up by the service when it runs.
                bool singlePointOk = IsSinglePointShiftMode()
                    ? WaypointShiftService.TryShiftSingleWaypointToPointNo(
                        basePointNo,
                        targetPointNo,
                        outDec,
                        this,
                        UseRoundOutput())
                    : WaypointShiftService.TryShiftMissionBaseToPointNo(
                        basePointNo,
                        targetPointNo,
                        outDec,
                        this,
                        UseRoundOutput());

                // A false result shows no message here. Any feedback for a failed shift is left to
                // the service, which receives this form as its owner.
                if (singlePointOk)
                {
                    MessageBox.Show(this,
                        IsSinglePointShiftMode() ? "单点平移完成。" : "航线平移完成。",
                        "成功",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "平移过程中发生错误：\r\n" + ex.Message,
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Resolves the target selection to coordinates: Mission Planner's Home for -1, otherwise
        /// the snapshot entry's own latitude and longitude. It returns false when the index is out
        /// of range or a coordinate lies outside ±90 or ±180. The bounds themselves are accepted.
        /// </summary>
        private bool TryGetTargetPickedLatLon(out decimal lat, out decimal lon)
        {
            lat = 0m;
            lon = 0m;

            // Home(H)：target 取 MP 当前 Home 坐标
            if (_currentTargetNativeIndex < 0)
            {
                return TryReadHomeLatLon(out lat, out lon);
            }

            // WP：target 取 native waypoint 自己的经纬度
            // 不使用 WP.index；WP.index 只用于航点编号显示与编辑。
            if (_baseWaypoints == null ||
                _currentTargetNativeIndex >= _baseWaypoints.Length ||
                _currentTargetNativeIndex < 0)
            {
                return false;
            }

            var wp = _baseWaypoints[_currentTargetNativeIndex];

            // These casts throw OverflowException for NaN or infinity, and this method has no
            // catch.
            lat = (decimal)wp.Lat;
            lon = (decimal)wp.Lng;

            if (lat < -90m || lat > 90m)
                return false;

            if (lon < -180m || lon > 180m)
                return false;

            return true;
        }

        /// <summary>
        /// Writes the base label to both base boxes: "Home(H)" for -1, otherwise the label from
        /// GetWpLabelByNativeIndex.
        /// </summary>
        private void SyncBasePointText()
        {
            string label;

            // _currentBaseNativeIndex == -1 代表 Home
            if (_currentBaseNativeIndex < 0)
            {
                label = "Home(H)";
            }
            else
            {
                label = GetWpLabelByNativeIndex(_currentBaseNativeIndex);
            }

            if (_txtBasePoint != null)
                _txtBasePoint.Text = label;

            if (_txtBasePointBottom != null)
                _txtBasePointBottom.Text = label;
        }

        /// <summary>
        /// Writes the target label: "Home(H)" for -1, otherwise the snapshot label.
        /// </summary>
        private void SyncTargetPointText()
        {
            string label;

            if (_currentTargetNativeIndex < 0)
            {
                label = "Home(H)";
            }
            else
            {
                label = GetWpLabelByNativeIndex(_currentTargetNativeIndex);
            }

            if (_txtTargetPoint != null)
                _txtTargetPoint.Text = label;
        }

        // 仅用于菜单/UI 显示，不用于编号逻辑
        private string GetWpLabelByNativeIndex(int nativeIndex)
        {
            // Examples: an entry with Index 5 gives "WP5". Slot 3 with an Index of 0, or slot 3
            // with no snapshot, gives "WP? (3)".
            if (_baseWaypoints == null ||
                nativeIndex < 0 ||
                nativeIndex >= _baseWaypoints.Length)
            {
                return "WP? (" + nativeIndex + ")";
            }

            int idx = _baseWaypoints[nativeIndex].Index;
            if (idx <= 0)
                return "WP? (" + nativeIndex + ")";

            return "WP" + idx;
        }

        /// <summary>
        /// Syncs again, replaces the base menu with a new one, resets an out-of-range selection to
        /// Home and refreshes the label. OnBaseDropClick calls this right after
        /// RequireFreshGroundStationSnapshot, so the plan is read twice for one click.
        /// </summary>
        private void InitBasePointMenu()
        {
            EnsureSyncedFromGroundStation();

            if (_ctxBaseMenu != null)
            {
                try { _ctxBaseMenu.Dispose(); }
                catch { }
            }
            _ctxBaseMenu = new ContextMenuStrip { ShowImageMargin = false };

            AddBaseMenuItem("Home(H)", -1);

            if (_baseWaypoints != null && _baseWaypoints.Length > 0)
            {
                for (int i = 0; i < _baseWaypoints.Length; i++)
                {
                    var wp = _baseWaypoints[i];
                    if (wp.IsHome != 0) continue;

                    int idx = wp.Index;
                    string text = (idx > 0) ? $"WP{idx}" : $"WP? ({i})";

                    AddBaseMenuItem(text, i);
                }
            }

            // The range check runs after the menu is built. A selection that is still in range is
            // kept, even if that slot now holds another point.
            if (_currentBaseNativeIndex >= 0)
            {
                if (_baseWaypoints == null || _currentBaseNativeIndex >= _baseWaypoints.Length)
                    _currentBaseNativeIndex = -1;
            }

            SyncBasePointText();
        }

        /// <summary>
        /// Refills the existing base menu from the snapshot already held, without syncing. It keeps
        /// the selection while still in range and refreshes both base labels.
        /// </summary>
        private void RebuildBaseMenuPreserveSelection()
        {
            if (_ctxBaseMenu != null)
            {
                try { _ctxBaseMenu.Items.Clear(); }
                catch { }
            }
            else
            {
                _ctxBaseMenu = new ContextMenuStrip { ShowImageMargin = false };
            }

            if (_currentBaseNativeIndex >= 0)
            {
                if (_baseWaypoints == null || _currentBaseNativeIndex >= _baseWaypoints.Length)
                    _currentBaseNativeIndex = -1;
            }

            AddBaseMenuItem("Home(H)", -1);

            if (_baseWaypoints != null && _baseWaypoints.Length > 0)
            {
                for (int i = 0; i < _baseWaypoints.Length; i++)
                {
                    var wp = _baseWaypoints[i];
                    if (wp.IsHome != 0) continue;

                    int idx = wp.Index;
                    string text = (idx > 0) ? $"WP{idx}" : $"WP? ({i})";

                    AddBaseMenuItem(text, i);
                }
            }

            SyncBasePointText();
        }

        /// <summary>
        /// The Tag holds the snapshot index, or -1 for Home, and OnBasePointMenuItemClick reads it
        /// back.
        /// </summary>
        private void AddBaseMenuItem(string text, int nativeIndex)
        {
            var item = new ToolStripMenuItem(text)
            {
                Tag = nativeIndex
            };
            item.Click += OnBasePointMenuItemClick;
            _ctxBaseMenu.Items.Add(item);
        }

        private void OnBaseDropClick(object sender, EventArgs e)
        {
            // A failed sync shows an error and leaves the menu closed.
            if (!RequireFreshGroundStationSnapshot()) return;

            InitBasePointMenu();

            if (_ctxBaseMenu == null || _ctxBaseMenu.Items.Count == 0) return;

            // The menu drops down under whichever of the two base buttons was clicked. Any other
            // sender falls back to the top button.
            if (sender == _btnBaseDrop && _btnBaseDrop != null)
            {
                _ctxBaseMenu.Show(_btnBaseDrop, new Point(0, _btnBaseDrop.Height));
            }
            else if (sender == _btnBaseDropBottom && _btnBaseDropBottom != null)
            {
                _ctxBaseMenu.Show(_btnBaseDropBottom, new Point(0, _btnBaseDropBottom.Height));
            }
            else if (_btnBaseDrop != null)
            {
                _ctxBaseMenu.Show(_btnBaseDrop, new Point(0, _btnBaseDrop.Height));
            }
        }

        /// <summary>
        /// Stores the clicked item's index as the base selection and updates both base labels.
        /// Items whose Tag is not an int are ignored.
        /// </summary>
        private void OnBasePointMenuItemClick(object sender, EventArgs e)
        {
            var item = sender as ToolStripMenuItem;
            if (item == null) return;

            object tag = item.Tag;
            if (!(tag is int)) return;

            int nativeIdx = (int)tag;
            _currentBaseNativeIndex = nativeIdx;

            SyncBasePointText();
        }

        /// <summary>
        /// Builds a fixed-size label with a transparent background and text centered vertically at
        /// the left. The pixel layout relies on AutoSize being off.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y, int w, int h, Color color, Font font)
        {
            return new Label
            {
                AutoSize = false,
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                ForeColor = color,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = font
            };
        }

        /// <summary>
        /// Builds a flat, dark text box at a fixed position and size. Callers set ReadOnly where
        /// they need it.
        /// </summary>
        private static TextBox MakeBox(int x, int y, int w, int h, Color bg, Font font)
        {
            return new TextBox
            {
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = bg,
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = font
            };
        }

        /// <summary>
        /// Shifts to a typed coordinate. The target is parsed from the decimal or degree boxes and
        /// the base is the current selection. The service gets the base point number plus the
        /// target as doubles and canonical text. Any exception is shown as an error message.
        /// </summary>
        private void OnShiftByLatLonClick(object sender, EventArgs e)
        {
            try
            {
                if (!RequireFreshGroundStationSnapshot()) return;

                // Checks run in this order: decimals, precision warning, target text, base
                // coordinate, base number. The first check that fails stops the shift, and nothing
                // is changed.
                int outDec = GetDecimals();
                if (!ConfirmMpPrecisionRiskIfNeeded(outDec)) return;

                // The rounding flag is read once, so the parse and the shift use the same value.
                bool roundOutput = UseRoundOutput();

                double tLat, tLon;
                string targetLatText, targetLonText;
                // On failure, TryGetTargetLatLon has already shown the parse error.
                if (!TryGetTargetLatLon(outDec, roundOutput, out tLat, out tLon, out targetLatText, out targetLonText)) return;

                decimal baseLatDec, baseLonDec;
                // The base coordinate only has to be readable and in range here. The shift itself
                // is passed the base point number.
                if (!TryGetBaseLatLon(out baseLatDec, out baseLonDec))
                {
                    MessageBox.Show(this,
                        "无法读取基点坐标。",
                        "平移失败",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                int basePointNo;
                if (!TryGetCurrentBasePointNo(out basePointNo))
                {
                    MessageBox.Show(this,
                        "无法唯一确定当前基点编号。",
                        "平移失败",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // The canonical target texts are passed along with the doubles, so the service can
                // keep the precision of what the user typed.
                bool ok = IsSinglePointShiftMode()
                    ? WaypointShiftService.TryShiftSingleWaypointToTarget(
                        basePointNo,
                        tLat,
                        tLon,
                        targetLatText,
                        targetLonText,
                        outDec,
                        this,
                        roundOutput)
                    : WaypointShiftService.TryShiftMissionFromPointNoToTarget(
                        basePointNo,
                        tLat,
                        tLon,
                        targetLatText,
                        targetLonText,
                        outDec,
                        this,
                        roundOutput);

                if (ok)
                {
                    MessageBox.Show(this,
                        IsSinglePointShiftMode() ? "单点平移完成。" : "航线平移完成。",
                        "成功",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "平移过程中发生错误：\r\n" + ex.Message,
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shifts by bearing and distance from the current base. Both texts are normalized and the
        /// base is checked. The canonical texts then go to the service chosen by the mode, and any
        /// exception is shown as an error message.
        /// </summary>
        private void OnShiftByBearingClick(object sender, EventArgs e)
        {
            try
            {
                if (!RequireFreshGroundStationSnapshot()) return;

                int outDec = GetDecimals();
                if (!ConfirmMpPrecisionRiskIfNeeded(outDec)) return;

                // The text boxes are read directly. Only surrounding whitespace is removed before
                // normalizing.
                string bearingText = _txtBearing.Text.Trim();
                string distanceText = _txtDistance.Text.Trim();
                string bearingCanonical, distanceCanonical;
                double bearingDeg, distance;
                string error;

                // The canonical texts, not the parsed doubles, are passed to the service. The
                // extra bool is set only for the distance.
                if (!CoordinateConversionService.TryNormalizeFiniteScalarText("方位角", bearingText, false, out bearingCanonical, out bearingDeg, out error))
                {
                    MessageBox.Show(this,
                        error,
                        "输入错误",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                if (!CoordinateConversionService.TryNormalizeFiniteScalarText("距离", distanceText, true, out distanceCanonical, out distance, out error))
                {
                    MessageBox.Show(this,
                        error,
                        "输入错误",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                decimal baseLatDec, baseLonDec;
                if (!TryGetBaseLatLon(out baseLatDec, out baseLonDec))
                {
                    MessageBox.Show(this,
                        "无法读取基点坐标。",
                        "平移失败",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                int basePointNo;
                if (!TryGetCurrentBasePointNo(out basePointNo))
                {
                    MessageBox.Show(this,
                        "无法唯一确定当前基点编号。",
                        "平移失败",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // UseRoundOutput is read here at call time, whereas the coordinate handler reads
                // it once earlier.
                bool ok = IsSinglePointShiftMode()
                    ? WaypointShiftService.TryShiftSingleWaypointByBearingAndDistanceText(
                        basePointNo,
                        bearingCanonical,
                        distanceCanonical,
                        outDec,
                        this,
                        UseRoundOutput())
                    : WaypointShiftService.TryShiftMissionFromPointNoByBearingAndDistanceText(
                        basePointNo,
                        bearingCanonical,
                        distanceCanonical,
                        outDec,
                        this,
                        UseRoundOutput());

                if (ok)
                {
                    MessageBox.Show(this,
                        IsSinglePointShiftMode() ? "单点平移完成。" : "航线平移完成。",
                        "成功",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "平移过程中发生错误：\r\n" + ex.Message,
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Turns the base selection into a point number. Home gives 0 and true. A waypoint gives
        /// its Index when the slot is in range and the Index is positive; otherwise the result is
        /// false with 0. Example: slot 2 holding Index 4 gives 4.
        /// </summary>
        private bool TryGetCurrentBasePointNo(out int pointNo)
        {
            pointNo = 0;

            // Home(H)
            if (_currentBaseNativeIndex < 0)
                return true;

            if (_baseWaypoints == null ||
                _currentBaseNativeIndex < 0 ||
                _currentBaseNativeIndex >= _baseWaypoints.Length)
            {
                return false;
            }

            int idx = _baseWaypoints[_currentBaseNativeIndex].Index;
            if (idx <= 0)
                return false;

            pointNo = idx;
            return true;
        }

        /// <summary>
        /// Resolves the base selection to coordinates, Home through TryReadHomeLatLon or a waypoint
        /// from the snapshot, and rejects values out of range.
        /// </summary>
        private bool TryGetBaseLatLon(out decimal lat, out decimal lon)
        {
            lat = 0m;
            lon = 0m;

            // Home(H)：始终以 MP 当前 Home 为基准
            if (_currentBaseNativeIndex < 0)
            {
                return TryReadHomeLatLon(out lat, out lon);
            }

            // WP：基准点直接取 native waypoint 的经纬度
            // 不使用 native Home 坐标，也不做任何 Home/WP0 偏移。
            if (_baseWaypoints == null ||
                _currentBaseNativeIndex >= _baseWaypoints.Length ||
                _currentBaseNativeIndex < 0)
            {
                return false;
            }

            var wp = _baseWaypoints[_currentBaseNativeIndex];

            // The double-to-decimal cast throws OverflowException for NaN or infinity. The catch
            // in the click handler shows that as an error.
            lat = (decimal)wp.Lat;
            lon = (decimal)wp.Lng;

            // The bounds are inclusive, so exactly ±90 and ±180 are accepted.
            if (lat < -90m || lat > 90m)
                return false;

            if (lon < -180m || lon > 180m)
                return false;

            return true;
        }

        /// <summary>
        /// Reads the decimals box and clamps the result. A missing or blank box also falls back to
        /// the default.
        /// </summary>
        private int GetDecimals()
        {
            int dec;
            // Unparsable text falls back to DefaultHighPrecisionDecimals, and the result is
            // clamped. Examples: "abc" gives 13, "-3" gives 0, "250" gives 100. The clamped value
            // is saved on every call.
            if (!int.TryParse((_txtDecimals == null ? string.Empty : (_txtDecimals.Text ?? string.Empty)).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out dec))
                dec = DefaultHighPrecisionDecimals;

            if (dec < 0) dec = 0;
            if (dec > MaxHighPrecisionDecimals) dec = MaxHighPrecisionDecimals;
            PrecisionPreferenceStore.SaveWaypointShiftDecimals(dec);
            return dec;
        }

        /// <summary>
        /// Asks the user before a shift with more than MpRecommendedMaxShiftDecimals decimals.
        /// Example: 13 passes silently, while 14 shows the Yes/No prompt.
        /// </summary>
        private bool ConfirmMpPrecisionRiskIfNeeded(int decimals)
        {
            // Up to 13 decimals go through without a prompt. Above that the user has to confirm,
            // and answering No cancels the shift.
            if (decimals <= MpRecommendedMaxShiftDecimals)
                return true;

            var result = MessageBox.Show(this,
                "小数点保留位数大于MP内部允许最大值，本功能无法保证100%数学正确或平移成功。\r\n\r\n是否继续平移？",
                "平移精度提示",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            return result == DialogResult.Yes;
        }

        /// <summary>
        /// A missing check box counts as no rounding.
        /// </summary>
        private bool UseRoundOutput()
        {
            return _chkRoundOutput != null && _chkRoundOutput.Checked;
        }

        /// <summary>
        /// Parses the target from all eight boxes through CoordinateConversionService, which also
        /// returns the canonical texts. On failure the service's error text is shown and false is
        /// returned.
        /// </summary>
        private bool TryGetTargetLatLon(int decimals, bool roundOutput, out double lat, out double lon, out string latText, out string lonText)
        {
            lat = 0.0;
            lon = 0.0;
            latText = null;
            lonText = null;

            string error;
            if (!CoordinateConversionService.TryParseShiftCoordinatePair(
                _txtLatDec.Text,
                _txtLatDeg.Text,
                _txtLatMin.Text,
                _txtLatSec.Text,
                _txtLonDec.Text,
                _txtLonDeg.Text,
                _txtLonMin.Text,
                _txtLonSec.Text,
                decimals,
                roundOutput,
                out lat,
                out lon,
                out latText,
                out lonText,
                out error))
            {
                MessageBox.Show(this,
                    error,
                    "输入错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads Home as decimal coordinates for the base or target. It returns false, with both
        /// outputs 0, when Home cannot be read, fails IsValidCoordinate, or the read throws.
        /// </summary>
        private static bool TryReadHomeLatLon(out decimal lat, out decimal lon)
        {
            lat = 0m;
            lon = 0m;

            try
            {
                PointLatLngAlt home;
                if (!MpHomeSafetyGuard.TryReadCurrentHome(out home) || home == null)
                    return false;

                // Home must pass the same coordinate check the geometry code uses, or no base or
                // target is taken from it.
                if (!CommercialRigidShiftGeometry.IsValidCoordinate(home.Lat, home.Lng))
                    return false;

                lat = (decimal)home.Lat;
                lon = (decimal)home.Lng;
                return true;
            }
            catch { }

            return false;
        }

/// <summary>
/// Computes the point reached from a start point by bearing and distance through
/// CommercialRigidShiftGeometry.Direct. A negative distance is clamped first, so -5 becomes 0.0
/// before the call.
/// </summary>
private static void ComputeTargetFromBearingDistance(
    double lat1Deg,
    double lon1Deg,
    double bearingFromNorthCW_Deg,
    double sMeter,
    out double lat2Deg,
    out double lon2Deg)
        {
            CommercialRigidShiftGeometry.GeoPoint target = CommercialRigidShiftGeometry.Direct(
                lat1Deg,
                lon1Deg,
                bearingFromNorthCW_Deg,
                Math.Max(0.0, sMeter));
            lat2Deg = target.Latitude;
            lon2Deg = target.Longitude;
        }
    }
}
