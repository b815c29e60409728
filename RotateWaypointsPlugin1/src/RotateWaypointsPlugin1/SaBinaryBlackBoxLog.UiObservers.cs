/*
 * Hooks WinForms UI events across every open form so that user actions, form lifecycle, grid edits
 * and suspected input problems become black-box log records. ScanOpenForms walks
 * Application.OpenForms and hands each form to AttachControlTree. That method marks each control
 * once and attaches per-type handlers through AttachOneControl, AttachMissionControlObserver,
 * AttachToolStrip and AttachGrid. It then recurses into children and subscribes ControlAdded so
 * that controls added later are wired too. Click and change handlers turn the form, strip, control
 * name and text into a feature id through ResolveFeatureHint before recording. Shared state is the
 * wired-control and wired-item marker tables, each guarded by its own lock, plus the per-text-box
 * state kept in TextInputStates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    internal static partial class SaBinaryBlackBoxLog
    {
        /// <summary>
        /// Maps free text, usually a ' | '-joined form, strip, control name, text and type name, to
        /// a feature id by ordered case-insensitive substring tests. The first test that matches
        /// wins, so order matters: specific tests sit above broader ones that would also match, and
        /// moving a line changes results.
        /// </summary>
        private static string ResolveFeatureHint(string name)
        {
            // Null becomes empty so that every IndexOf below can run; empty text matches nothing
            // and falls through to "UIAction".
            string text = name ?? string.Empty;
            // The keyword tested here contains the two-character keyword tested on the next line,
            // so this test must stay first or RotateTool could never be returned.
            if (text.IndexOf("旋转工具", StringComparison.OrdinalIgnoreCase) >= 0) return "RotateTool";
            // Any text with "Rotation" lands here; for example, "Form1 | menu | btnRotation"
            // yields "WaypointRotation".
            if (text.IndexOf("WaypointRotation", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Rotation", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("旋转", StringComparison.OrdinalIgnoreCase) >= 0) return "WaypointRotation";
            // && binds tighter than ||, so this reads A || (B && C): either the English name, or
            // both localized keywords together. Text holding only one keyword of the pair falls
            // through.
            if (text.IndexOf("BoxSelectedWaypointDelete", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("框选", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("删除", StringComparison.OrdinalIgnoreCase) >= 0) return "BoxWaypointDelete";
            // Must precede the WaypointShift test below, because "BoxSelectedWaypointShift" also
            // contains "WaypointShift" and would otherwise be classified as a plain shift.
            if (text.IndexOf("BoxSelectedWaypointShift", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("框选", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("平移", StringComparison.OrdinalIgnoreCase) >= 0) return "BoxWaypointShift";
            // Checked after the delete and shift pairs, so a box-selection text that also names
            // delete or shift gets the more specific id.
            if (text.IndexOf("BoxWaypointSelection", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("框选航点", StringComparison.OrdinalIgnoreCase) >= 0) return "BoxWaypointSelection";
            // The last keyword here is also one half of the pairs two and three tests above, which
            // is why those pairs must be tested first.
            if (text.IndexOf("CommercialWaypointShift", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("WaypointShift", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("刚体平移", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("整体平移", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("平移", StringComparison.OrdinalIgnoreCase) >= 0) return "WaypointShift";
            if (text.IndexOf("WaypointGenerator", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("RelativeWaypoint", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("航点生成", StringComparison.OrdinalIgnoreCase) >= 0) return "WaypointGenerate";
            // Returns the same id as the MissionCommands test further down, so both spellings
            // share one feature.
            if (text.IndexOf("VisualMissionEditor", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("指令可视化", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("任务指令可视化", StringComparison.OrdinalIgnoreCase) >= 0) return "MissionCommands";
            // Tested before TakeoffLanding and HomeTool, because "QuickHome" contains "Home" and
            // the localized keywords here contain the shorter takeoff keywords tested below.
            if (text.IndexOf("QuickHome", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("快速 Home", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("起飞点设置", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("起飞设置", StringComparison.OrdinalIgnoreCase) >= 0) return "QuickHome";
            // Must come before the TakeoffLanding test, since "TakeoffLandingMode2" contains
            // "TakeoffLanding".
            if (text.IndexOf("TakeoffLandingMode2", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("模式二", StringComparison.OrdinalIgnoreCase) >= 0) return "TakeoffLandingMode2";
            if (text.IndexOf("TakeoffLanding", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("LandingPoint", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("起飞", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("降落", StringComparison.OrdinalIgnoreCase) >= 0) return "TakeoffLanding";
            if (text.IndexOf("RouteTemplate", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("航线模板", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("8字", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("双矩形", StringComparison.OrdinalIgnoreCase) >= 0) return "RouteTemplate";
            if (text.IndexOf("MissionCommands", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("任务命令", StringComparison.OrdinalIgnoreCase) >= 0) return "MissionCommands";
            // Any text containing "Coordinate" maps here, in any letter case.
            if (text.IndexOf("LatLonConverter", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Coordinate", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("经纬度", StringComparison.OrdinalIgnoreCase) >= 0) return "LatLonConverter";
            // "Home" is broad and matches those four letters in any case anywhere in the text, so
            // it sits after every more specific Home-related test.
            if (text.IndexOf("Home", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("H点", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("起飞点", StringComparison.OrdinalIgnoreCase) >= 0) return "HomeTool";
            if (text.IndexOf("UndoRedo", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("撤回", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("重做", StringComparison.OrdinalIgnoreCase) >= 0) return "UndoRedo";
            if (text.IndexOf("Shortcut", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("快捷键", StringComparison.OrdinalIgnoreCase) >= 0) return "Shortcut";
            if (text.IndexOf("QuantumLogin", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("AuthPrompt", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("登录", StringComparison.OrdinalIgnoreCase) >= 0) return "AuthLogin";
            if (text.IndexOf("Register", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("注册", StringComparison.OrdinalIgnoreCase) >= 0) return "AuthRegister";
            if (text.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("密码", StringComparison.OrdinalIgnoreCase) >= 0) return "AuthPasswordReset";
            if (text.IndexOf("AgentPartner", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("代理", StringComparison.OrdinalIgnoreCase) >= 0) return "AgentPartner";
            if (text.IndexOf("Announcement", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("公告", StringComparison.OrdinalIgnoreCase) >= 0) return "Announcement";
            if (text.IndexOf("ActivateCurrentDevice", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("激活当前设备", StringComparison.OrdinalIgnoreCase) >= 0) return "DeviceActivation";
            if (text.IndexOf("AddAuthorizedDevice", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("购买设备", StringComparison.OrdinalIgnoreCase) >= 0) return "DevicePurchase";
            if (text.IndexOf("PluginOptions", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("插件设置", StringComparison.OrdinalIgnoreCase) >= 0) return "PluginOptions";
            // Issue and Support texts share the PluginOptions id with the options test above.
            if (text.IndexOf("Issue", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Support", StringComparison.OrdinalIgnoreCase) >= 0) return "PluginOptions";
            if (text.IndexOf("QuantumMain", StringComparison.OrdinalIgnoreCase) >= 0) return "Plugin";
            // Reached only when no test matched, which includes null input.
            return "UIAction";
        }

        /// <summary>
        /// Wires every open, undisposed form, runs the mission-grid audit, and logs the scan time
        /// when it is slow. Repeated calls are harmless to already-wired controls because the
        /// markers turn them into no-ops, so only new forms and controls gain handlers.
        /// </summary>
        private static void ScanOpenForms()
        {
            // The start stamp is in raw Stopwatch ticks and is converted to milliseconds in
            // finally, so the timing is recorded even if wiring throws.
            long startedTicks = Stopwatch.GetTimestamp();
            try
            {
                FormCollection forms = Application.OpenForms;
                for (int i = 0; i < forms.Count; i++)
                {
                    Form form = forms[i];
                    // Each form's name is carried down as formName to every descendant, so records
                    // name the top-level form, not the immediate parent.
                    if (form != null && !form.IsDisposed) AttachControlTree(form, SafeControlName(form));
                }
                // The grid audit runs once per scan, after the form loop; an exception in the loop
                // skips it for that pass.
                PeriodicAuditMissionGridsNoThrow();
            }
            catch { }
            finally
            {
                try
                {
                    // Converts the tick delta to milliseconds: with a 10,000,000 Hz frequency,
                    // 2,500,000 ticks give 250 ms.
                    double scanMs = (Stopwatch.GetTimestamp() - startedTicks) * 1000.0 / Stopwatch.Frequency;
                    // Only scans of 100 ms or more are logged: under 500 ms as Warn, 500 ms and up
                    // as Error. For example, 250 ms gives a Warn record.
                    if (scanMs >= 100.0)
                    {
                        RecordObserver(
                            "UIHealth",
                            "OpenFormScanSlow",
                            scanMs >= 500.0 ? Level.Error : Level.Warn,
                            "elapsedMs", scanMs,
                            "editing", IsUserEditingTextNoThrow(),
                            "openForms", Application.OpenForms.Count,
                            "queueDepth", Volatile.Read(ref _queuedCount));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Wires one control and its whole subtree once, passing the root form's name down as
        /// formName for every descendant.
        /// </summary>
        private static void AttachControlTree(Control root, string formName)
        {
            if (root == null || root.IsDisposed) return;
            // Marking before attaching means a second call, from a later scan or from the
            // ControlAdded handler, returns here and never stacks duplicate handlers; it also ends
            // recursion into an already-seen subtree.
            if (!TryMarkControlWired(root)) return;
            AttachOneControl(root, formName);
            // Runs for every control alongside the generic handlers, so a Flight Planner text box
            // or mission-type combo can carry both sets.
            AttachMissionControlObserver(root, formName);
            ToolStrip strip = root as ToolStrip;
            // ToolStrip items are not child controls, so they need this separate walk; the
            // Controls loop below does not reach them.
            if (strip != null) AttachToolStrip(strip, formName);
            DataGridView grid = root as DataGridView;
            if (grid != null) AttachGrid(grid, formName);
            try
            {
                // Catches controls added after this pass, so a panel filled later is wired without
                // waiting for the next scan; each new child gets the same formName as its
                // ancestor.
                root.ControlAdded += delegate (object sender, ControlEventArgs e)
                {
                    try { if (e != null && e.Control != null) AttachControlTree(e.Control, formName); }
                    catch { }
                };
            }
            catch { }
            try
            {
                // Recurses depth-first; an exception mid-enumeration stops the remaining siblings
                // but keeps the wiring already done.
                foreach (Control child in root.Controls) AttachControlTree(child, formName);
            }
            catch { }
        }

        /// <summary>
        /// Returns true only on the first call for a given live control; null and disposed controls
        /// return false and are never marked. The lock makes the lookup and the add one step, so
        /// two threads cannot both win the same control.
        /// </summary>
        private static bool TryMarkControlWired(Control control)
        {
            if (control == null || control.IsDisposed) return false;
            lock (ControlWireLock)
            {
                object existing;
                if (WiredControls.TryGetValue(control, out existing)) return false;
                WiredControls.Add(control, WireMarker);
                return true;
            }
        }

        /// <summary>
        /// Attaches at most one input-type handler per control: the button, combo, numeric and text
        /// branches each return, while a Form falls through all of them to the hand-cursor check.
        /// </summary>
        private static void AttachOneControl(Control c, string formName)
        {
            if (c == null) return;
            try
            {
                Form form = c as Form;
                if (form != null)
                {
                    // Shown logs the form, then defers the special-dialog check to UI idle work;
                    // the IsDisposed check covers a form that closed before that work ran.
                    form.Shown += delegate
                    {
                        Record("UI", "Form.Shown", Level.Info, "form", SafeControlName(form), "title", form.Text, "type", form.GetType().FullName);
                        QueueUiIdleWorkNoThrow(delegate
                        {
                            if (!form.IsDisposed) ObserveSpecialFormShownNoThrow(form);
                        });
                    };
                    form.FormClosing += delegate
                    {
                        Record("UI", "Form.Closing", Level.Info, "form", SafeControlName(form), "title", form.Text, "type", form.GetType().FullName);
                    };
                }

                ButtonBase button = c as ButtonBase;
                if (button != null)
                {
                    // Button clicks go to RecordUserActionNoThrow with the root form's name, not
                    // the button's immediate parent.
                    button.Click += delegate { RecordUserActionNoThrow(formName, button, "Button.Click"); };
                    return;
                }

                ComboBox combo = c as ComboBox;
                if (combo != null)
                {
                    // SelectedIndexChanged also fires for changes made in code, so these records
                    // are not limited to user choices.
                    combo.SelectedIndexChanged += delegate { RecordControlEvent("UI", "ComboBox.Selected", formName, combo, "value", combo.Text); };
                    return;
                }

                NumericUpDown number = c as NumericUpDown;
                if (number != null)
                {
                    // Logs the decimal Value after the change; ValueChanged also fires for values
                    // set in code.
                    number.ValueChanged += delegate { RecordControlEvent("UI", "Numeric.ValueChanged", formName, number, "value", number.Value); };
                    return;
                }

                TextBoxBase text = c as TextBoxBase;
                if (text != null)
                {
                    // Text boxes get the no-effect edit observer and, on Validated, a record of
                    // the text length only, never the text itself.
                    AttachTextInputHealthObserverNoThrow(text, formName);
                    text.Validated += delegate { RecordControlEvent("UI", "Text.Validated", formName, text, "length", text.Text != null ? text.Text.Length : 0); };
                    return;
                }

                // Any other control is logged on click only if its Cursor is the hand cursor.
                if (c.Cursor == Cursors.Hand)
                    c.Click += delegate { RecordUserActionNoThrow(formName, c, "InteractiveControl.Click"); };
            }
            catch { }
        }

        /// <summary>
        /// Detects Backspace or Delete presses that should change the text yet leave it unchanged
        /// after a delay. TextChanged keeps a per-box copy of the text and a change counter.
        /// KeyDown snapshots both, then a queued worker waits and posts a check back to the UI
        /// thread that warns if neither moved.
        /// </summary>
        private static void AttachTextInputHealthObserverNoThrow(TextBoxBase text, string formName)
        {
            try
            {
                if (text == null || text.IsDisposed) return;
                // The state object is shared by both handlers and the delayed check, and every
                // access to it goes through state.Sync.
                TextInputObserverState state = new TextInputObserverState();
                state.LastText = text.Text ?? string.Empty;
                // If this Add throws ArgumentException, the catch below ends setup quietly before
                // either handler is attached.
                TextInputStates.Add(text, state);

                text.TextChanged += delegate
                {
                    try
                    {
                        lock (state.Sync)
                        {
                            state.LastText = text.Text ?? string.Empty;
                            // The counter bumps on every change, even one that restores the same
                            // text, so the later check can tell "changed and changed back" from
                            // "never changed".
                            state.ChangeVersion++;
                        }
                    }
                    catch { }
                };

                text.KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    try
                    {
                        // Only Backspace and Delete are watched; typed characters are never
                        // checked.
                        if (e == null || (e.KeyCode != Keys.Back && e.KeyCode != Keys.Delete))
                            return;
                        int length = text.Text != null ? text.Text.Length : 0;
                        int selectionStart = text.SelectionStart;
                        int selectionLength = text.SelectionLength;
                        // Counts as an edit only when the box is editable and visible and the key
                        // has something to remove: a selection, Backspace with the caret past 0,
                        // or Delete with the caret before the end. For example, with text "abc",
                        // caret 3 and no selection, Backspace qualifies and Delete does not; at
                        // caret 0 it is the reverse.
                        bool editingAttempt = !text.ReadOnly && text.Enabled && text.Visible &&
                            ((selectionLength > 0) || (e.KeyCode == Keys.Back && selectionStart > 0) || (e.KeyCode == Keys.Delete && selectionStart < length));
                        if (!editingAttempt) return;

                        string editingKey = e.KeyCode.ToString();
                        int version;
                        string beforeText;
                        lock (state.Sync)
                        {
                            // The snapshot is taken at key-down, before the key is processed, so a
                            // TextChanged caused by this same key moves ChangeVersion past it.
                            version = state.ChangeVersion;
                            beforeText = state.LastText ?? string.Empty;
                            state.LastEditingKeyUtcTicks = DateTime.UtcNow.Ticks;
                        }

                        // The wait runs on the observer worker, not the UI thread, so typing is
                        // not blocked. The length and selection reported later are these key-down
                        // values.
                        QueueObserverWork(delegate
                        {
                            try { Thread.Sleep(MaintenanceSampleSeconds); }
                            catch { }
                            try
                            {
                                // BeginInvoke needs a window handle, so a disposed or handle-less
                                // box ends the check without a record.
                                if (text.IsDisposed || !text.IsHandleCreated) return;
                                // Control state is read on the UI thread, so the comparison is
                                // posted there rather than run on the worker.
                                text.BeginInvoke(new Action(delegate
                                {
                                    try
                                    {
                                        int currentVersion;
                                        string currentText;
                                        lock (state.Sync)
                                        {
                                            currentVersion = state.ChangeVersion;
                                            currentText = state.LastText ?? string.Empty;
                                        }
                                        // Any intervening change, or text that differs, counts as
                                        // an effect and drops the check; only an unchanged counter
                                        // with identical text is reported.
                                        if (currentVersion != version || !string.Equals(beforeText, currentText, StringComparison.Ordinal)) return;
                                        RecordObserver(
                                            "UIHealth",
                                            "TextEdit.NoEffect",
                                            Level.Warn,
                                            "form", formName,
                                            "control", SafeControlName(text),
                                            "controlType", text.GetType().FullName,
                                            "key", editingKey,
                                            "textLength", length,
                                            "selectionStart", selectionStart,
                                            "selectionLength", selectionLength,
                                            "readOnly", text.ReadOnly,
                                            "enabled", text.Enabled,
                                            "visible", text.Visible,
                                            "focused", text.Focused,
                                            "activeForm", Form.ActiveForm != null ? SafeControlName(Form.ActiveForm) : string.Empty,
                                            "queueDepth", Volatile.Read(ref _queuedCount),
                                            "bbTraceId", GetLatestMissionTraceIdNoThrow());
                                    }
                                    catch { }
                                }));
                            }
                            catch { }
                        });
                    }
                    catch { }
                };
            }
            catch (ArgumentException)
            {
            }
            catch { }
        }

        /// <summary>
        /// Logs a Grid.Wired trace, routes row, cell and binding events to the mission-grid
        /// mutation observer, and logs data errors. One-time wiring depends on AttachControlTree's
        /// control marker, since this method keeps no marker of its own.
        /// </summary>
        private static void AttachGrid(DataGridView grid, string formName)
        {
            try
            {
                // RuntimeHelpers.GetHashCode ignores any GetHashCode override and stays the same
                // for this object's lifetime, so it tags every record from this grid; it is not
                // guaranteed unique across grids.
                int gridId = RuntimeHelpers.GetHashCode(grid);
                RecordObserver("MissionObserve", "Grid.Wired", Level.Trace,
                    "form", formName,
                    "grid", SafeControlName(grid),
                    "gridId", gridId,
                    "ownerType", SafeOwnerType(grid),
                    "rows", SafeGridRowCount(grid),
                    "columns", SafeGridColumnCount(grid));
                grid.RowsAdded += delegate(object sender, DataGridViewRowsAddedEventArgs e)
                {
                    // Column -1 marks a row-level event, and the last argument is the number of
                    // rows affected.
                    ObserveMissionGridMutationNoThrow(grid, "RowsAdded", e.RowIndex, -1, e.RowCount);
                };
                grid.RowsRemoved += delegate(object sender, DataGridViewRowsRemovedEventArgs e)
                {
                    ObserveMissionGridMutationNoThrow(grid, "RowsRemoved", e.RowIndex, -1, e.RowCount);
                };
                grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
                {
                    // Cell edits report one cell at its row and column; the binding events below
                    // pass -1, -1, 0 because they concern no single cell.
                    ObserveMissionGridMutationNoThrow(grid, "CellValueChanged", e.RowIndex, e.ColumnIndex, 1);
                };
                grid.DataSourceChanged += delegate
                {
                    ObserveMissionGridMutationNoThrow(grid, "DataSourceChanged", -1, -1, 0);
                };
                grid.DataBindingComplete += delegate
                {
                    ObserveMissionGridMutationNoThrow(grid, "DataBindingComplete", -1, -1, 0);
                };
                // With a DataError handler attached, DataGridView no longer shows its default
                // error dialog, so these errors surface only through this record.
                grid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e)
                {
                    // Each field falls back to -1 or empty when the event args or their exception
                    // are null.
                    Record("UI", "Grid.DataError", Level.Error, "form", formName, "grid", SafeControlName(grid), "gridId", gridId, "row", e != null ? e.RowIndex : -1, "col", e != null ? e.ColumnIndex : -1, "context", e != null ? e.Context.ToString() : string.Empty, "exceptionType", e != null && e.Exception != null ? e.Exception.GetType().FullName : string.Empty, "message", e != null && e.Exception != null ? e.Exception.Message : string.Empty);
                };
                // Further grid observers are added last; if anything above throws, this call is
                // skipped and the catch logs Grid.WireFailed.
                AttachMissionGridObserverNoThrow(grid, formName);
            }
            catch (Exception ex)
            {
                RecordException("UICapture", "Grid.WireFailed", ex, "form", formName, "grid", SafeControlName(grid));
            }
        }

        /// <summary>
        /// Wires only the top-level items, each tagged with strip.Name; drop-down children are
        /// wired when their drop-down opens.
        /// </summary>
        private static void AttachToolStrip(ToolStrip strip, string formName)
        {
            if (strip == null) return;
            try
            {
                foreach (ToolStripItem item in strip.Items) AttachToolStripItem(item, formName, strip.Name);
            }
            catch { }
        }

        /// <summary>
        /// Marks the item, hooks Click to record a ToolStrip.Invoke with a resolved feature id and
        /// event class, and for drop-down items rewalks the children on each opening. The item
        /// marker stops repeated openings from adding duplicate Click handlers.
        /// </summary>
        private static void AttachToolStripItem(ToolStripItem item, string formName, string stripName)
        {
            if (item == null || !TryMarkToolItemWired(item)) return;
            try
            {
                item.Click += delegate
                {
                    // The hint is resolved on every click from the current name and text. For
                    // example, "Main | menuStrip1 | mnuShortcuts | Keys | ToolStripMenuItem"
                    // matches no earlier test and yields "Shortcut".
                    string feature = ResolveFeatureHint((formName ?? string.Empty) + " | " + (stripName ?? string.Empty) + " | " + (item.Name ?? string.Empty) + " | " + (item.Text ?? string.Empty) + " | " + item.GetType().Name);
                    string domain = ResolveFeatureDomain(feature);
                    // A "support" domain always gives class support, and "business" gives business
                    // unless the feature fell back to UIAction; anything else is observability.
                    string eventClass = domain.Equals("support", StringComparison.OrdinalIgnoreCase)
                        ? "support"
                        : (domain.Equals("business", StringComparison.OrdinalIgnoreCase) && !feature.Equals("UIAction", StringComparison.OrdinalIgnoreCase) ? "business" : "observability");
                    Record("UserAction", "ToolStrip.Invoke", Level.Info, "bbEventClass", eventClass, "bbFeatureId", feature, "bbFeatureDomain", domain, "featureHint", feature, "form", formName, "strip", stripName, "name", item.Name, "text", item.Text, "type", item.GetType().Name);
                };
                ToolStripDropDownItem drop = item as ToolStripDropDownItem;
                if (drop != null)
                {
                    // Each opening rewalks the children, so items added since the last opening are
                    // caught; nested items receive the parent item's Name as stripName, not the
                    // strip's name.
                    drop.DropDownOpened += delegate
                    {
                        try
                        {
                            foreach (ToolStripItem child in drop.DropDownItems) AttachToolStripItem(child, formName, item.Name);
                        }
                        catch { }
                    };
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the same one-time marking as for controls, but in its own table under its own lock.
        /// </summary>
        private static bool TryMarkToolItemWired(ToolStripItem item)
        {
            if (item == null) return false;
            lock (ToolItemWireLock)
            {
                object existing;
                if (WiredToolItems.TryGetValue(item, out existing)) return false;
                WiredToolItems.Add(item, WireMarker);
                return true;
            }
        }

        /// <summary>
        /// Records a control event with a fixed "observability" class and the resolved feature
        /// fields, followed by the caller's extra pairs. The feature parameter is used as the
        /// record category, while the resolved hint goes into bbFeatureId and featureHint.
        /// </summary>
        private static void RecordControlEvent(string feature, string eventName, string formName, Control c, params object[] extra)
        {
            try
            {
                // The hint text here has no strip part: form | name | text | type.
                string feature2 = ResolveFeatureHint((formName ?? string.Empty) + " | " + SafeControlName(c) + " | " + (c != null ? c.Text : string.Empty) + " | " + (c != null ? c.GetType().Name : string.Empty));
                string domain = ResolveFeatureDomain(feature2);
                // Fields alternate key and value; extra is appended last, so callers must pass
                // whole key-value pairs to keep the alignment.
                List<object> fields = new List<object>();
                fields.Add("bbEventClass");
                fields.Add("observability");
                fields.Add("bbFeatureId");
                fields.Add(feature2);
                fields.Add("bbFeatureDomain");
                fields.Add(domain);
                fields.Add("featureHint");
                fields.Add(feature2);
                fields.Add("form");
                fields.Add(formName);
                fields.Add("name");
                fields.Add(SafeControlName(c));
                fields.Add("text");
                fields.Add(c != null ? c.Text : "");
                fields.Add("type");
                fields.Add(c != null ? c.GetType().Name : "");
                if (extra != null) fields.AddRange(extra);
                Record(feature, eventName, Level.Info, fields.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the type name when Name is null or whitespace, so an unnamed TextBox logs
        /// "TextBox"; a null control or a throwing getter gives empty.
        /// </summary>
        private static string SafeControlName(Control c)
        {
            if (c == null) return string.Empty;
            try
            {
                string name = c.Name;
                if (!string.IsNullOrWhiteSpace(name)) return name;
                return c.GetType().Name;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns 0 for a null grid or a throwing getter, so building log fields never fails the
        /// caller.
        /// </summary>
        private static int SafeGridRowCount(DataGridView grid)
        {
            try { return grid != null ? grid.Rows.Count : 0; }
            catch { return 0; }
        }

        private static int SafeGridColumnCount(DataGridView grid)
        {
            try { return grid != null ? grid.Columns.Count : 0; }
            catch { return 0; }
        }

        private static string SafeGridColumnName(DataGridView grid, int columnIndex)
        {
            try
            {
                if (grid == null || columnIndex < 0 || columnIndex >= grid.Columns.Count) return string.Empty;
                DataGridViewColumn column = grid.Columns[columnIndex];
                if (column == null) return string.Empty;
                // Prefers Name, then HeaderText; negative or out-of-range indexes give empty.
                return !string.IsNullOrWhiteSpace(column.Name) ? column.Name : column.HeaderText;
            }
            catch { return string.Empty; }
        }

        private static string SafeGridCellText(DataGridView grid, int rowIndex, int columnIndex)
        {
            try
            {
                // Indexes are checked against the live row and column counts first, so stale
                // indexes from an event give empty rather than throwing.
                if (grid == null || rowIndex < 0 || columnIndex < 0 || rowIndex >= grid.Rows.Count || columnIndex >= grid.Columns.Count) return string.Empty;
                object value = grid.Rows[rowIndex].Cells[columnIndex].Value;
                // Invariant culture keeps a number like 1.5 the same under any user locale; the
                // text then passes through SafeShort with a 2048 limit.
                return SafeShort(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, 2048);
            }
            catch { return string.Empty; }
        }

        private static string SafeGridCellValueType(DataGridView grid, int rowIndex, int columnIndex)
        {
            try
            {
                if (grid == null || rowIndex < 0 || columnIndex < 0 || rowIndex >= grid.Rows.Count || columnIndex >= grid.Columns.Count) return string.Empty;
                object value = grid.Rows[rowIndex].Cells[columnIndex].Value;
                // Empty for a null value, otherwise the runtime type's full name, such as
                // System.Double.
                return value != null ? value.GetType().FullName : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Detects the Reset Home dialog by its title or its visible body text. It logs the dialog
        /// with a call stack and the latest mission trace id, then queues a snapshot of all mission
        /// grids tagged with that same trace id.
        /// </summary>
        private static void ObserveSpecialFormShownNoThrow(Form form)
        {
            try
            {
                if (form == null) return;
                string formTitle = form.Text ?? string.Empty;
                // The body text is capped at 4096 characters.
                string bodyText = CollectVisibleControlTextNoThrow(form, 4096);
                bool resetHome = formTitle.IndexOf("Reset Home Coords", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 bodyText.IndexOf("Reset Home to loaded coords", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!resetHome) return;
                StackEvidence stack = CaptureCallStackEvidence(false);
                string traceId = GetLatestMissionTraceIdNoThrow();
                RecordObserver(
                    "MissionObserve",
                    "ResetHomeDialog.Shown",
                    Level.Warn,
                    "bbTraceId", traceId,
                    "form", SafeControlName(form),
                    "title", formTitle,
                    "body", bodyText,
                    "stackHash", stack != null ? stack.Hash : string.Empty,
                    "stack", stack != null ? stack.Text : string.Empty,
                    "queueDepth", Volatile.Read(ref _queuedCount),
                    "droppedRecords", Interlocked.Read(ref _dropped));
                // The snapshot runs later as UI idle work, and its completion record reuses
                // traceId so the two records can be joined.
                QueueUiIdleWorkNoThrow(delegate
                {
                    Dictionary<int, MissionStateSnapshot> snapshot = CaptureAllMissionSnapshotsNoThrow("ResetHomeDialog.Shown", traceId, true);
                    RecordObserver(
                        "MissionObserve",
                        "ResetHomeDialog.SnapshotCompleted",
                        Level.Info,
                        "bbTraceId", traceId,
                        "snapshotCount", snapshot != null ? snapshot.Count : 0);
                });
            }
            catch { }
        }

        /// <summary>
        /// Joins visible control texts depth-first with " | " and trims the result to maxChars; any
        /// exception gives empty.
        /// </summary>
        private static string CollectVisibleControlTextNoThrow(Control root, int maxChars)
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                CollectVisibleControlTextRecursiveNoThrow(root, builder, maxChars);
                // The builder can pass maxChars by up to one appended piece before the checks stop
                // it, so this final cut enforces the limit.
                return SafeShort(builder.ToString(), maxChars);
            }
            catch { return string.Empty; }
        }

        private static void CollectVisibleControlTextRecursiveNoThrow(Control root, StringBuilder builder, int maxChars)
        {
            // Exits early once the budget is spent, which also stops further descent.
            if (root == null || builder == null || builder.Length >= maxChars) return;
            try
            {
                // A control's own text comes before its children's, each piece cut to 512
                // characters; an invisible control adds nothing, but its children are still
                // visited.
                if (root.Visible && !string.IsNullOrWhiteSpace(root.Text))
                {
                    if (builder.Length > 0) builder.Append(" | ");
                    builder.Append(SafeShort(root.Text, 512));
                }
                foreach (Control child in root.Controls)
                {
                    CollectVisibleControlTextRecursiveNoThrow(child, builder, maxChars);
                    if (builder.Length >= maxChars) break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Inside the Flight Planner only, watches mission-state text boxes and the mission-type
        /// combo. On each real change it logs the old and new values and queues snapshots of all
        /// mission grids.
        /// </summary>
        private static void AttachMissionControlObserver(Control control, string formName)
        {
            try
            {
                if (control == null || !IsInsideFlightPlanner(control)) return;

                TextBoxBase missionText = control as TextBoxBase;
                if (missionText != null && IsMissionStateTextBox(missionText.Name))
                {
                    // The closure captures previous per text box, so each box compares against its
                    // own last-seen value, starting from its text at wiring time.
                    string previous = missionText.Text ?? string.Empty;
                    missionText.TextChanged += delegate
                    {
                        string current = missionText.Text ?? string.Empty;
                        // TextChanged can fire with identical text, and such repeats are ignored.
                        if (string.Equals(previous, current, StringComparison.Ordinal)) return;
                        string oldValue = previous;
                        // Updated before logging, so a change raised during the record compares
                        // against the new value.
                        previous = current;
                        // Warn only when a non-blank value becomes blank: "120" to "" is Warn,
                        // while "" to "120" or "120" to "150" is Info.
                        Level level = (!string.IsNullOrWhiteSpace(oldValue) && string.IsNullOrWhiteSpace(current)) ? Level.Warn : Level.Info;
                        RecordObserver(
                            "MissionObserve",
                            "Control.TextChanged",
                            level,
                            "bbTraceId", GetLatestMissionTraceIdNoThrow(),
                            "form", formName,
                            "ownerType", SafeOwnerType(missionText),
                            "control", missionText.Name,
                            "oldValue", oldValue,
                            "newValue", current);
                        // The snapshot reason carries the box name, and an empty trace id is
                        // passed.
                        QueueAllMissionGridSnapshotsNoThrow("Control.TextChanged:" + missionText.Name, string.Empty);
                    };
                    return;
                }

                ComboBox combo = control as ComboBox;
                // Watches only the combo named cmb_missiontype, compared case-insensitively.
                if (combo != null && string.Equals(combo.Name, "cmb_missiontype", StringComparison.OrdinalIgnoreCase))
                {
                    string previousText = combo.Text ?? string.Empty;
                    int previousIndex = combo.SelectedIndex;
                    combo.SelectedIndexChanged += delegate
                    {
                        string currentText = combo.Text ?? string.Empty;
                        int currentIndex = combo.SelectedIndex;
                        // Skipped only when both index and text are unchanged; a change in either
                        // one is enough to log.
                        if (previousIndex == currentIndex && string.Equals(previousText, currentText, StringComparison.Ordinal)) return;
                        string oldText = previousText;
                        int oldIndex = previousIndex;
                        previousText = currentText;
                        previousIndex = currentIndex;
                        // Always logged at Warn, whatever the values.
                        RecordObserver(
                            "MissionObserve",
                            "MissionType.Changed",
                            Level.Warn,
                            "bbTraceId", GetLatestMissionTraceIdNoThrow(),
                            "form", formName,
                            "oldIndex", oldIndex,
                            "newIndex", currentIndex,
                            "oldText", oldText,
                            "newText", currentText);
                        QueueAllMissionGridSnapshotsNoThrow("MissionType.Changed", string.Empty);
                    };
                }
            }
            catch { }
        }
    }
}
