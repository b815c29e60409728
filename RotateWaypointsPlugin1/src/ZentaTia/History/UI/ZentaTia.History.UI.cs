/*
 * Adds undo and redo buttons next to a waypoint list's "add" control and keeps their enabled
 * state, placement and visibility in step with the host. Attach picks one of two modes:
 * ToolStripButtons inserted into a toolbar, or plain Buttons placed beside an anchor button found
 * by caption. A 250 ms timer and every click re-read the can-undo and can-redo delegates. Docking,
 * size, layout and visibility events on the surrounding controls re-run one guarded routine that
 * hides or re-lays out the buttons. Keyboard shortcuts reach the same click path through
 * BeginInvoke. Dispose unhooks the watched events and removes and disposes every created button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ZentaTia.History.UI
{
    /// <summary>
    /// Built once with delegates, then Attach must be called on or for the UI thread; Dispose
    /// undoes what Attach added. Most host and reflection failures are swallowed, so a missing host
    /// feature leaves the buttons unthemed or unplaced rather than throwing.
    /// </summary>
    public sealed class UndoRedoButtons : IDisposable
    {
        /// <summary>
        /// Control the buttons are attached to or searched under; it is never null after
        /// construction and is also the target for Invoke, BeginInvoke and repaint.
        /// </summary>
        private readonly Control _host;
        /// <summary>
        /// These four delegates never hold null: the constructor replaces a missing one with a
        /// lambda returning false, or routes all four to the unified controller.
        /// </summary>
        private readonly Func<bool> _canUndo;
        private readonly Func<bool> _canRedo;
        private readonly Func<bool> _undo;
        private readonly Func<bool> _redo;
        /// <summary>
        /// Optional callback run only after an undo or redo reports success.
        /// </summary>
        private readonly Action _afterApply;

        private readonly Point _undoLocation;
        private readonly Point _redoLocation;
        private readonly Size _buttonSize;
        /// <summary>
        /// When false, no timer is created and enabled state changes only on clicks, keyboard
        /// actions or explicit RefreshEnabled calls.
        /// </summary>
        private readonly bool _autoPoll;

        /// <summary>
        /// Plain-button mode fills these two; toolbar mode fills the two ToolStripButtons below. In
        /// practice one pair is set per Attach, and SetEnabled handles whichever pair is non-null.
        /// </summary>
        private Button _undoBtn;
        private Button _redoBtn;

        private ToolStripButton _undoTsBtn;
        private ToolStripButton _redoTsBtn;

        /// <summary>
        /// Created at most once, even if Attach runs again, and ticks on the UI thread.
        /// </summary>
        private Timer _pollTimer;

        /// <summary>
        /// Reentrancy flag: set while an undo or redo delegate runs so a second click or a
        /// forwarded shortcut is ignored instead of nesting.
        /// </summary>
        private bool _buttonActionExecuting;

        private UndoRedoKeyboardBridgeV44 _keyboardBridgeV44;
        /// <summary>
        /// Container the plain buttons were added to; Dispose removes them from here and visibility
        /// follows its Visible flag.
        /// </summary>
        private Control _parentForButtons;
        /// <summary>
        /// Anchor button whose font, colors and flat style are copied onto the plain buttons; set
        /// as a side effect of ResolveAnchorInfo.
        /// </summary>
        private Button _styleSourceBtn;

        /// <summary>
        /// Kept so later layout passes can re-place the plain buttons against the same anchor; a
        /// default struct here has IsValid false.
        /// </summary>
        private AnchorInfo _plainAnchor;


        private ToolStrip _attachedToolStrip;
        /// <summary>
        /// Container whose right docking hides the buttons; may be the probe itself when no
        /// container named panelWaypoints is an ancestor.
        /// </summary>
        private Control _plannerDockOwner;
        private Control _modernMavFtpControl;
        /// <summary>
        /// Guard against the visibility routine re-entering itself through the layout and size
        /// events its own changes raise.
        /// </summary>
        private bool _hostSafeApplying;
        /// <summary>
        /// Created once and reused so each -= in DetachHostSafeVisibility removes the same delegate
        /// instance that += added.
        /// </summary>
        private EventHandler _hostSafeEventHandler;
        private LayoutEventHandler _hostSafeLayoutEventHandler;
        /// <summary>
        /// Theming method resolved by reflection; null means ApplyMpTheme does nothing.
        /// </summary>
        private readonly MethodInfo _miThemeApplyTo;

        public UndoRedoButtons(
            Control host,
            Func<bool> canUndo,
            Func<bool> canRedo,
            Func<bool> undo,
            Func<bool> redo,
            RotateWaypointsPlugin1.UnifiedWaypointUndoController unifiedController = null,
            Point? undoLocation = null,
            Point? redoLocation = null,
            Size? buttonSize = null,
            bool autoPoll = true,
            Action afterApply = null)
        {
            // Only the host is required; every other argument has a default.
            _host = host ?? throw new ArgumentNullException("host");
            _afterApply = afterApply;
            _autoPoll = autoPoll;

            // Fallback placement used when no anchor is found; with an anchor, LayoutAtAnchor
            // overrides these positions.
            _undoLocation = undoLocation ?? new Point(560, 6);
            _redoLocation = redoLocation ?? new Point(640, 6);
            _buttonSize = buttonSize ?? new Size(64, 28);

            // A supplied unified controller takes precedence and the four individual delegates are
            // ignored.
            if (unifiedController != null)
            {
                _canUndo = () => unifiedController.CanUndo;
                _canRedo = () => unifiedController.CanRedo;
                _undo = () => unifiedController.Undo();
                _redo = () => unifiedController.Redo();
            }
            else
            {
                _canUndo = canUndo ?? (() => false);
                _canRedo = canRedo ?? (() => false);
                _undo = undo ?? (() => false);
                _redo = redo ?? (() => false);
            }

            // Reflection keeps the theme dependency optional: two type names and then two method
            // names are tried, each taking one Control parameter.
            Type tTheme = Type.GetType("MissionPlanner.ThemeManager, MissionPlanner")
                       ?? Type.GetType("MissionPlanner.Utilities.ThemeManager, MissionPlanner.Utilities");
            if (tTheme != null)
            {
                _miThemeApplyTo = tTheme.GetMethod("ApplyThemeTo", BindingFlags.Public | BindingFlags.Static, null,
                                                   new[] { typeof(Control) }, null)
                               ?? tTheme.GetMethod("ApplyTheme", BindingFlags.Public | BindingFlags.Static, null,
                                                   new[] { typeof(Control) }, null);
            }
        }

        /// <summary>
        /// Public entry point; safe to call from a worker thread because it re-enters itself on the
        /// UI thread through a blocking Invoke.
        /// </summary>
        public void Attach()
        {
            if (_host.IsDisposed) return;

            if (_host.InvokeRequired)
            {
                _host.Invoke(new Action(Attach));
                return;
            }

            // A host that is itself a ToolStrip gets items appended at its end; otherwise the host
            // tree is searched for an anchor button first, then for an anchor ToolStripItem, and
            // plain buttons are the last resort.
            ToolStrip hostTs = _host as ToolStrip;
            if (hostTs != null)
            {
                AttachIntoToolStrip(hostTs, anchorItem: null);
            }
            else
            {
                AnchorInfo a = ResolveAnchorInfo(_host);
                if (a.ToolStrip != null && a.ToolStripItem != null)
                    AttachIntoToolStrip(a.ToolStrip, a.ToolStripItem);
                else
                    AttachAsPlainButtons(a);
            }

            // Timer failures are swallowed; the buttons still work and refresh after each action.
            if (_autoPoll)
            {
                try
                {
                    if (_pollTimer == null)
                    {
                        _pollTimer = new Timer { Interval = 250 };
                        _pollTimer.Tick += (_, __) => RefreshEnabled();
                        _pollTimer.Start();
                    }
                }
                catch
                {
                }
            }

            // Sets the initial enabled state at once rather than waiting for the first timer tick.
            RefreshEnabled();

            try
            {
                // Each Attach replaces the keyboard bridge, disposing any earlier one so shortcuts
                // are not handled twice.
                if (_keyboardBridgeV44 != null) _keyboardBridgeV44.Dispose();
                _keyboardBridgeV44 = new UndoRedoKeyboardBridgeV44(this, _host);
                _keyboardBridgeV44.Attach();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Inserts the two items directly after the anchor item, or at the end when there is no
        /// anchor or it is not in the strip. Example: anchor at index 3 gives undo at 4 and redo at
        /// 5.
        /// </summary>
        private void AttachIntoToolStrip(ToolStrip toolStrip, ToolStripItem anchorItem)
        {
            _undoTsBtn = new ToolStripButton("撤回")
            {
                Name = "btnSaUndoTs",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                AutoToolTip = true,
                ToolTipText = "撤回（Ctrl+Z）"
            };

            _redoTsBtn = new ToolStripButton("重做")
            {
                Name = "btnSaRedoTs",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                AutoToolTip = true,
                ToolTipText = "重做（Ctrl+Y / Ctrl+Shift+Z）"
            };

            _undoTsBtn.Click += OnUndoClicked;
            _redoTsBtn.Click += OnRedoClicked;

            int insertIndex = toolStrip.Items.Count;
            if (anchorItem != null)
            {
                int idx = toolStrip.Items.IndexOf(anchorItem);
                if (idx >= 0) insertIndex = idx + 1;
            }

            // Undo gets a 115-pixel left gap from the preceding item and redo sits 8 pixels after
            // undo.
            _undoTsBtn.Margin = new Padding(115, 0, 0, 0);
            _redoTsBtn.Margin = new Padding(8, 0, 0, 0);

            // AsNeeded lets the items move into the overflow menu instead of being clipped when
            // the strip is too narrow.
            _undoTsBtn.Overflow = ToolStripItemOverflow.AsNeeded;
            _redoTsBtn.Overflow = ToolStripItemOverflow.AsNeeded;

            // Suspending layout lets both inserts settle in one layout pass.
            toolStrip.SuspendLayout();
            toolStrip.Items.Insert(insertIndex, _undoTsBtn);
            toolStrip.Items.Insert(insertIndex + 1, _redoTsBtn);
            toolStrip.ResumeLayout();

            _attachedToolStrip = toolStrip;

            // No anchor button exists in toolbar mode, so only the dock owner and the optional FTP
            // checkbox are watched.
            AttachHostSafeVisibility(toolStrip, null);
        }
        /// <summary>
        /// Creates both buttons, places them under the anchor's parent (or the host), copies style
        /// from the anchor button when one was found, then positions them and hooks visibility
        /// tracking.
        /// </summary>
        private void AttachAsPlainButtons(AnchorInfo anchor)
        {
            _undoBtn = CreatePlainButton("撤回", _undoLocation);
            _redoBtn = CreatePlainButton("重做", _redoLocation);

            _undoBtn.Click += OnUndoClicked;
            _redoBtn.Click += OnRedoClicked;

            _parentForButtons = anchor.Parent ?? _host;

            // Adds each button only when it is not already parented here, so a control is never
            // added twice.
            if (!ReferenceEquals(_undoBtn.Parent, _parentForButtons))
                _parentForButtons.Controls.Add(_undoBtn);

            if (!ReferenceEquals(_redoBtn.Parent, _parentForButtons))
                _parentForButtons.Controls.Add(_redoBtn);

            if (_styleSourceBtn != null)
            {
                // Style copying is best effort; a failure leaves the theme applied in
                // CreatePlainButton.
                try
                {
                    _undoBtn.Font = _styleSourceBtn.Font;
                    _undoBtn.ForeColor = _styleSourceBtn.ForeColor;
                    _undoBtn.BackColor = _styleSourceBtn.BackColor;
                    _undoBtn.FlatStyle = _styleSourceBtn.FlatStyle;
                    _undoBtn.UseVisualStyleBackColor = _styleSourceBtn.UseVisualStyleBackColor;

                    _redoBtn.Font = _styleSourceBtn.Font;
                    _redoBtn.ForeColor = _styleSourceBtn.ForeColor;
                    _redoBtn.BackColor = _styleSourceBtn.BackColor;
                    _redoBtn.FlatStyle = _styleSourceBtn.FlatStyle;
                    _redoBtn.UseVisualStyleBackColor = _styleSourceBtn.UseVisualStyleBackColor;
                }
                catch
                {
                }
            }

            // A valid anchor here is a button anchor, so its Bounds are real; without one the
            // configured fallback points are used.
            if (anchor.IsValid)
            {
                LayoutAtAnchor(_parentForButtons, anchor, _undoBtn, _redoBtn);
            }
            else
            {
                _undoBtn.Location = _undoLocation;
                _redoBtn.Location = _redoLocation;
            }

            // Keeps the buttons' visibility matching their container's.
            _parentForButtons.VisibleChanged += (s, e) => ApplyHostSafeVisibilityNoThrow();
            // Stored before hooking visibility so the routine run at the end of
            // AttachHostSafeVisibility can lay out against this anchor.
            _plainAnchor = anchor;
            AttachHostSafeVisibility(_parentForButtons, anchor.Button);
        }

        /// <summary>
        /// Walks up the parent chain for a container named panelWaypoints, case-insensitively;
        /// returns the starting control when none matches, never null for non-null input.
        /// </summary>
        private static Control FindPlannerDockOwner(Control control)
        {
            for (Control cur = control; cur != null; cur = cur.Parent)
            {
                if (string.Equals(cur.Name, "panelWaypoints", StringComparison.OrdinalIgnoreCase))
                    return cur;
            }

            return control;
        }

        /// <summary>
        /// The name check matters because FindPlannerDockOwner can return an unrelated control;
        /// hiding happens only for the named panel docked to the right.
        /// </summary>
        private bool IsPlannerRightDocked()
        {
            return _plannerDockOwner != null
                && string.Equals(_plannerDockOwner.Name, "panelWaypoints", StringComparison.OrdinalIgnoreCase)
                && _plannerDockOwner.Dock == DockStyle.Right;
        }

        /// <summary>
        /// Re-hooks all watched controls from scratch: detaching first stops handlers from stacking
        /// when this runs again, then the new dock owner, anchor button and FTP checkbox are
        /// subscribed and the visibility rule is applied once right away.
        /// </summary>
        private void AttachHostSafeVisibility(Control probe, Button anchorButton)
        {
            try
            {
                DetachHostSafeVisibility();

                _plannerDockOwner = FindPlannerDockOwner(probe);
                // With a non-null probe the dock owner is never null, so the ?? fallback only
                // matters for a null probe.
                _modernMavFtpControl = ResolveModernMavFtpControl(_plannerDockOwner ?? probe);

                if (_hostSafeEventHandler == null)
                    _hostSafeEventHandler = delegate { ApplyHostSafeVisibilityNoThrow(); };
                if (_hostSafeLayoutEventHandler == null)
                    _hostSafeLayoutEventHandler = delegate { ApplyHostSafeVisibilityNoThrow(); };

                if (_plannerDockOwner != null && !_plannerDockOwner.IsDisposed)
                {
                    _plannerDockOwner.DockChanged += _hostSafeEventHandler;
                    _plannerDockOwner.SizeChanged += _hostSafeEventHandler;
                    _plannerDockOwner.Layout += _hostSafeLayoutEventHandler;
                }

                if (anchorButton != null && !anchorButton.IsDisposed)
                {
                    anchorButton.LocationChanged += _hostSafeEventHandler;
                    anchorButton.SizeChanged += _hostSafeEventHandler;
                }

                if (_modernMavFtpControl != null && !_modernMavFtpControl.IsDisposed)
                {
                    _modernMavFtpControl.LocationChanged += _hostSafeEventHandler;
                    _modernMavFtpControl.SizeChanged += _hostSafeEventHandler;
                    _modernMavFtpControl.VisibleChanged += _hostSafeEventHandler;
                }

                ApplyHostSafeVisibilityNoThrow();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unsubscribes from every control the handlers were attached to and clears the cached dock
        /// owner and FTP checkbox in finally, even if an unsubscribe throws; the plain anchor
        /// itself is left in place.
        /// </summary>
        private void DetachHostSafeVisibility()
        {
            try
            {
                if (_plannerDockOwner != null && !_plannerDockOwner.IsDisposed)
                {
                    if (_hostSafeEventHandler != null)
                    {
                        _plannerDockOwner.DockChanged -= _hostSafeEventHandler;
                        _plannerDockOwner.SizeChanged -= _hostSafeEventHandler;
                    }
                    if (_hostSafeLayoutEventHandler != null)
                        _plannerDockOwner.Layout -= _hostSafeLayoutEventHandler;
                }

                if (_modernMavFtpControl != null && !_modernMavFtpControl.IsDisposed && _hostSafeEventHandler != null)
                {
                    _modernMavFtpControl.LocationChanged -= _hostSafeEventHandler;
                    _modernMavFtpControl.SizeChanged -= _hostSafeEventHandler;
                    _modernMavFtpControl.VisibleChanged -= _hostSafeEventHandler;
                }

                if (_plainAnchor.Button != null && !_plainAnchor.Button.IsDisposed && _hostSafeEventHandler != null)
                {
                    _plainAnchor.Button.LocationChanged -= _hostSafeEventHandler;
                    _plainAnchor.Button.SizeChanged -= _hostSafeEventHandler;
                }
            }
            catch
            {
            }
            finally
            {
                _plannerDockOwner = null;
                _modernMavFtpControl = null;
            }
        }

        /// <summary>
        /// Single rule for showing the buttons: when the planner panel is docked right both pairs
        /// are hidden; otherwise toolbar items become available, plain buttons are re-laid out
        /// against the anchor and take their container's visibility.
        /// </summary>
        private void ApplyHostSafeVisibilityNoThrow()
        {
            // Layout and size changes made below raise the very events that call this method, so a
            // nested call returns at once instead of recursing.
            if (_hostSafeApplying)
                return;

            _hostSafeApplying = true;
            try
            {
                bool hiddenByHost = IsPlannerRightDocked();

                if (_attachedToolStrip != null && !_attachedToolStrip.IsDisposed)
                {
                    // Available rather than Visible so the strip reclaims the space when the items
                    // are hidden.
                    if (_undoTsBtn != null) _undoTsBtn.Available = !hiddenByHost;
                    if (_redoTsBtn != null) _redoTsBtn.Available = !hiddenByHost;
                    _attachedToolStrip.PerformLayout();
                }

                if (_undoBtn != null && !_undoBtn.IsDisposed && _redoBtn != null && !_redoBtn.IsDisposed)
                {
                    if (hiddenByHost)
                    {
                        _undoBtn.Visible = false;
                        _redoBtn.Visible = false;
                    }
                    else
                    {
                        // Re-running layout on each event keeps the buttons beside the anchor as
                        // it or the FTP checkbox moves or resizes.
                        if (_plainAnchor.IsValid && _parentForButtons != null && !_parentForButtons.IsDisposed)
                            LayoutAtAnchor(_parentForButtons, _plainAnchor, _undoBtn, _redoBtn);

                        // A null container counts as visible.
                        bool parentVisible = _parentForButtons == null ? true : _parentForButtons.Visible;
                        _undoBtn.Visible = parentVisible;
                        _redoBtn.Visible = parentVisible;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _hostSafeApplying = false;
            }
        }

        /// <summary>
        /// Reads both predicates separately so a throw in one disables only that button; the outer
        /// catch keeps timer ticks from ever raising.
        /// </summary>
        public void RefreshEnabled()
        {
            try
            {
                bool u = false, r = false;
                try { u = _canUndo(); } catch { u = false; }
                try { r = _canRedo(); } catch { r = false; }
                SetEnabled(u, r);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Public entry that goes through the same guarded path as a click.
        /// </summary>
        public void PerformUndo()
        {
            OnUndoClicked(this, EventArgs.Empty);
        }

        public void PerformRedo()
        {
            OnRedoClicked(this, EventArgs.Empty);
        }

        private void SetEnabled(bool canUndo, bool canRedo)
        {
            if (_undoBtn != null) _undoBtn.Enabled = canUndo;
            if (_redoBtn != null) _redoBtn.Enabled = canRedo;
            if (_undoTsBtn != null) _undoTsBtn.Enabled = canUndo;
            if (_redoTsBtn != null) _redoTsBtn.Enabled = canRedo;
        }

        private void OnUndoClicked(object sender, EventArgs e)
        {
            RunVisibleButtonAction(_undo, "Undo");
        }

        private void OnRedoClicked(object sender, EventArgs e)
        {
            RunVisibleButtonAction(_redo, "Redo");
        }

        /// <summary>
        /// Runs one undo or redo: refuses while another is in progress, disables both buttons
        /// during the call, logs a thrown exception to the console, and on a true result repaints
        /// the host and its children, runs the after-apply callback and asks the memory manager for
        /// an incremental collection. Enabled state is re-read at the end whatever the outcome.
        /// </summary>
        private void RunVisibleButtonAction(Func<bool> action, string operationName)
        {
            if (_buttonActionExecuting)
                return;

            _buttonActionExecuting = true;
            SetEnabled(false, false);

            bool ok = false;
            try
            {
                // A null action or a false result counts as failure, so none of the success steps
                // run.
                ok = action != null && action();
            }
            catch (Exception ex)
            {
                try { Console.WriteLine("[SA.UI] " + operationName + " 执行异常: " + ex.Message); } catch { }
            }
            finally
            {
                // The flag is cleared before the follow-up steps, so those steps are not blocked
                // by it.
                _buttonActionExecuting = false;
            }

            if (ok)
            {
                try { if (_host != null) _host.Invalidate(true); } catch { }
                try { if (_afterApply != null) _afterApply(); } catch { }
                try { MemGeom.MemoryManager.Instance.TryCollectIncremental(24, 12); } catch { }
            }

            RefreshEnabled();
        }

        /// <summary>
        /// Used by the keyboard bridge to decide whether a shortcut should be taken: false for a
        /// disposed host, during a running action, or when the matching predicate is false or
        /// throws.
        /// </summary>
        internal bool CanForwardKeyboardToButtonV44(bool isUndo)
        {
            if (_host == null || _host.IsDisposed) return false;
            if (_buttonActionExecuting) return false;
            try { return isUndo ? _canUndo() : _canRedo(); } catch { return false; }
        }

        /// <summary>
        /// Queues the undo or redo on the host's message loop and returns true when it was queued.
        /// The condition is checked again when the delegate runs because the history may change in
        /// between. The completion callback runs after the queued delegate finishes, or right away
        /// if queuing throws.
        /// </summary>
        internal bool BeginInvokeKeyboardButtonClickV44(bool isUndo, string shortcut, Action completed)
        {
            if (!CanForwardKeyboardToButtonV44(isUndo)) return false;
            Action nested = delegate
            {
                try
                {
                    if (!CanForwardKeyboardToButtonV44(isUndo)) return;
                    if (isUndo) PerformUndo(); else PerformRedo();
                }
                finally
                {
                    try { if (completed != null) completed(); } catch { }
                }
            };
            try
            {
                _host.BeginInvoke(nested);
                // Records which shortcut was forwarded and to which action in the binary log after
                // queuing succeeds.
                RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Record(
                    "UndoRedo",
                    "KeyboardShortcut.ForwardedToActionV45",
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.Level.Info,
                    "shortcut", shortcut ?? string.Empty,
                    "target", isUndo ? "UndoAction" : "RedoAction",
                    "route", "BeginInvoke(PerformUndoRedo)");
                return true;
            }
            catch
            {
                try { if (completed != null) completed(); } catch { }
                return false;
            }
        }
        /// <summary>
        /// Prefers the host application's own button type, found by reflection and only used when
        /// it derives from Button, so the buttons match the surrounding look; otherwise a standard
        /// Button.
        /// </summary>
        private Button CreatePlainButton(string text, Point location)
        {
            Button b = null;

            try
            {
                Type tMyBtn = Type.GetType("MissionPlanner.Controls.MyButton, MissionPlanner.Controls");
                if (tMyBtn != null && typeof(Button).IsAssignableFrom(tMyBtn))
                    b = Activator.CreateInstance(tMyBtn) as Button;
            }
            catch
            {
            }

            if (b == null)
                b = new Button();

            b.Text = text;

            // Names are assigned from the caption so IsPluginMissionToolbarControl can recognise
            // these buttons and leave them out of toolbar-edge measurement.
            if (string.Equals(text, "撤回", StringComparison.Ordinal))
                b.Name = "btnSaUndo";
            else if (string.Equals(text, "重做", StringComparison.Ordinal))
                b.Name = "btnSaRedo";

            b.Location = location;
            b.Size = _buttonSize;
            // With AutoSize and GrowAndShrink the final size follows the caption, so the
            // configured size is only a starting value.
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.TabStop = false;

            ApplyMpTheme(b);
            return b;
        }

        private void ApplyMpTheme(Control ctl)
        {
            try { if (_miThemeApplyTo != null) _miThemeApplyTo.Invoke(null, new object[] { ctl }); } catch { }
        }

        /// <summary>
        /// Tears down in order: timer, keyboard bridge, event hooks, then the buttons. Items are
        /// removed from whichever strip may hold them before being disposed.
        /// </summary>
        public void Dispose()
        {
            try { if (_pollTimer != null) { _pollTimer.Stop(); _pollTimer.Dispose(); } } catch { }
            try { if (_keyboardBridgeV44 != null) { _keyboardBridgeV44.Dispose(); _keyboardBridgeV44 = null; } } catch { }
            try { DetachHostSafeVisibility(); } catch { }

            ToolStrip ts = _host as ToolStrip;
            if (ts != null)
            {
                if (_undoTsBtn != null) ts.Items.Remove(_undoTsBtn);
                if (_redoTsBtn != null) ts.Items.Remove(_redoTsBtn);
                try { if (_undoTsBtn != null) _undoTsBtn.Dispose(); if (_redoTsBtn != null) _redoTsBtn.Dispose(); } catch { }
            }
            else
            {
                // When the host is not a strip, the form's direct ToolStrip children are searched,
                // followed by the strip recorded at attach time.
                Control root = _host.FindForm() ?? (Control)_host;
                foreach (Control c in root.Controls)
                {
                    ToolStrip cts = c as ToolStrip;
                    if (cts == null) continue;
                    try
                    {
                        if (_undoTsBtn != null) cts.Items.Remove(_undoTsBtn);
                        if (_redoTsBtn != null) cts.Items.Remove(_redoTsBtn);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (_attachedToolStrip != null && !_attachedToolStrip.IsDisposed)
                    {
                        if (_undoTsBtn != null) _attachedToolStrip.Items.Remove(_undoTsBtn);
                        if (_redoTsBtn != null) _attachedToolStrip.Items.Remove(_redoTsBtn);
                    }
                }
                catch
                {
                }

                try { if (_undoTsBtn != null) _undoTsBtn.Dispose(); if (_redoTsBtn != null) _redoTsBtn.Dispose(); } catch { }

                // Plain buttons are removed from the container they were added to, falling back to
                // the host.
                Control p = _parentForButtons ?? _host;
                try
                {
                    if (_undoBtn != null && !_undoBtn.IsDisposed) p.Controls.Remove(_undoBtn);
                    if (_redoBtn != null && !_redoBtn.IsDisposed) p.Controls.Remove(_redoBtn);
                }
                catch
                {
                }

                try { if (_undoBtn != null) _undoBtn.Dispose(); if (_redoBtn != null) _redoBtn.Dispose(); } catch { }
            }

            _attachedToolStrip = null;
        }
        /// <summary>
        /// Result of the anchor search. A button anchor fills Parent, Bounds and Button; a toolbar
        /// anchor fills ToolStrip and ToolStripItem with empty Bounds; an invalid result carries
        /// only Parent.
        /// </summary>
        private struct AnchorInfo
        {
            public bool IsValid;
            public Control Parent;
            public Rectangle Bounds;
            public Button Button;
            public ToolStrip ToolStrip;
            public ToolStripItem ToolStripItem;
        }

        /// <summary>
        /// A button match wins over a toolbar match. The matched button also becomes the style
        /// source.
        /// </summary>
        private AnchorInfo ResolveAnchorInfo(Control root)
        {
            Button btn = FindAddBelowButton(root);
            if (btn != null && btn.Parent != null)
            {
                _styleSourceBtn = btn;
                return new AnchorInfo
                {
                    IsValid = true,
                    Parent = btn.Parent,
                    Bounds = btn.Bounds,
                    Button = btn,
                    ToolStrip = null,
                    ToolStripItem = null
                };
            }

            ToolStrip ts;
            ToolStripItem tsi;
            var found = FindAddBelowToolStrip(root);
            ts = found.Item1;
            tsi = found.Item2;

            if (ts != null && tsi != null)
            {
                return new AnchorInfo
                {
                    IsValid = true,
                    Parent = ts.Parent ?? root,
                    Bounds = Rectangle.Empty,
                    Button = null,
                    ToolStrip = ts,
                    ToolStripItem = tsi
                };
            }

            return new AnchorInfo { IsValid = false, Parent = root };
        }

        /// <summary>
        /// Depth-first search with an explicit stack. Each container's direct buttons are checked
        /// before any deeper level; the first button whose trimmed text contains any key,
        /// case-insensitively, is returned. A broad key such as "Add" matches any caption
        /// containing it, so the earliest button visited wins rather than the most specific key.
        /// </summary>
        private static Button FindAddBelowButton(Control root)
        {
            if (root == null) return null;

            string[] keys = new string[]
            {
                "在下方添加",
                "在下添加",
                "添加",
                "Add Below",
                "Add Waypoint Below",
                "Add Below WP",
                "Add Wp",
                "Add"
            };

            var stack = new Stack<Control>();
            stack.Push(root);

            while (stack.Count > 0)
            {
                Control cur = stack.Pop();

                foreach (Control c in cur.Controls)
                {
                    Button b = c as Button;
                    if (b != null)
                    {
                        string t = (b.Text ?? string.Empty).Trim();
                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (t.IndexOf(keys[i], StringComparison.OrdinalIgnoreCase) >= 0)
                                return b;
                        }
                    }

                    if (c.HasChildren)
                        stack.Push(c);
                }
            }

            return null;
        }

        /// <summary>
        /// Same depth-first search over ToolStrip items, returning the first matching strip and
        /// item together, or two nulls.
        /// </summary>
        private static Tuple<ToolStrip, ToolStripItem> FindAddBelowToolStrip(Control root)
        {
            if (root == null) return new Tuple<ToolStrip, ToolStripItem>(null, null);

            string[] keys = new string[]
            {
                "在下方添加",
                "在下添加",
                "添加",
                "Add Below",
                "Add Waypoint Below",
                "Add Below WP",
                "Add Wp",
                "Add"
            };

            var stack = new Stack<Control>();
            stack.Push(root);

            while (stack.Count > 0)
            {
                Control cur = stack.Pop();

                ToolStrip ts = cur as ToolStrip;
                if (ts != null)
                {
                    foreach (ToolStripItem it in ts.Items)
                    {
                        string t = (it.Text ?? string.Empty).Trim();
                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (t.IndexOf(keys[i], StringComparison.OrdinalIgnoreCase) >= 0)
                                return new Tuple<ToolStrip, ToolStripItem>(ts, it);
                        }
                    }
                }

                foreach (Control c in cur.Controls)
                {
                    // ToolStrips are pushed even without child controls because their items are
                    // not Controls and may not count as children.
                    if (c.HasChildren || c is ToolStrip)
                        stack.Push(c);
                }
            }

            return new Tuple<ToolStrip, ToolStripItem>(null, null);
        }

        /// <summary>
        /// Places undo 6 pixels right of the row's rightmost native control (or the FTP checkbox if
        /// further right) and redo 8 pixels after undo's preferred width, both at the anchor's top
        /// and height. Example: native right 300 and undo preferred width 50 give undo at x 306 and
        /// redo at x 364.
        /// </summary>
        private void LayoutAtAnchor(Control parent, AnchorInfo anchor, Button undoBtn, Button redoBtn)
        {
            if (parent == null || undoBtn == null || redoBtn == null || !anchor.IsValid)
                return;

            int anchorTop = anchor.Bounds.Top;
            int nativeToolbarRight = ResolveNativeToolbarRight(parent, anchor);

            Control mavFtpControl = ResolveModernMavFtpControl(parent);
            if (mavFtpControl != null && !mavFtpControl.IsDisposed)
            {
                // An unresolvable edge comes back as int.MinValue, so it never moves the start
                // position.
                int mavFtpRight = ResolveRightEdgeInParentCoordinates(parent, mavFtpControl);
                if (mavFtpRight > nativeToolbarRight)
                    nativeToolbarRight = mavFtpRight;
            }

            int startX = nativeToolbarRight + 6;

            Size undoPref = undoBtn.PreferredSize;
            int undoX = startX;
            int redoX = undoX + undoPref.Width + 8;

            int rowHeight = anchor.Bounds.Height;
            undoBtn.Height = rowHeight;
            redoBtn.Height = rowHeight;

            undoBtn.Location = new Point(undoX, anchorTop);
            redoBtn.Location = new Point(redoX, anchorTop);

            try
            {
                ApplyMpTheme(undoBtn);
                ApplyMpTheme(redoBtn);
            }
            catch
            {
            }

            // Brings the buttons above overlapping siblings, then the visible FTP checkbox above
            // them so it is not covered.
            undoBtn.BringToFront();
            redoBtn.BringToFront();
            try { if (mavFtpControl != null && !mavFtpControl.IsDisposed && mavFtpControl.Visible) mavFtpControl.BringToFront(); } catch { }
        }

        /// <summary>
        /// Only looked up when the compatibility runtime reports the modern host. Searches under
        /// the given root, then the flight planner singleton, then the main window's flight
        /// planner; any failure gives null.
        /// </summary>
        private static Control ResolveModernMavFtpControl(Control root)
        {
            try
            {
                if (!RotateWaypointsPlugin1.MpCompatibilityRuntime.IsModernMissionPlanner) return null;
            }
            catch { return null; }

            Control c = FindNamedControlNoThrow(root, "chk_usemavftp");
            if (c != null) return c;

            try
            {
                c = FindNamedControlNoThrow(MissionPlanner.GCSViews.FlightPlanner.instance, "chk_usemavftp");
                if (c != null) return c;
            }
            catch
            {
            }

            try
            {
                return FindNamedControlNoThrow(MissionPlanner.MainV2.instance != null ? MissionPlanner.MainV2.instance.FlightPlanner : null, "chk_usemavftp");
            }
            catch
            {
                return null;
            }
        }

        private static Control FindNamedControlNoThrow(Control root, string name)
        {
            if (root == null || root.IsDisposed || string.IsNullOrEmpty(name)) return null;
            try
            {
                // Controls.Find searches only descendants, so the root itself is compared first.
                if (string.Equals(root.Name, name, StringComparison.OrdinalIgnoreCase))
                    return root;

                Control[] found = root.Controls.Find(name, true);
                return found != null && found.Length > 0 ? found[0] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts the control's right edge into the target's client coordinates through screen
        /// coordinates, so it works even when the control lives in another container. If that
        /// throws, the control's own Right is used only when it is a direct child.
        /// </summary>
        private static int ResolveRightEdgeInParentCoordinates(Control targetParent, Control control)
        {
            if (targetParent == null || control == null || control.IsDisposed || control.Width <= 0)
                return int.MinValue;

            try
            {
                Point screen = control.PointToScreen(Point.Empty);
                Point inTarget = targetParent.PointToClient(screen);
                return inTarget.X + control.Width;
            }
            catch
            {
                try
                {
                    if (ReferenceEquals(control.Parent, targetParent)) return control.Right;
                }
                catch
                {
                }
            }

            return int.MinValue;
        }

        /// <summary>
        /// Finds the right edge of the native toolbar row: the largest Right among visible siblings
        /// that extend past the anchor, overlap the band from 8 pixels above to 10 pixels below it,
        /// and start within 260 pixels of its right edge. Example: anchor at top 20, bottom 44,
        /// right 90 gives a band of 12 to 54 and a left limit of 350.
        /// </summary>
        private static int ResolveNativeToolbarRight(Control parent, AnchorInfo anchor)
        {
            int nativeRight = anchor.Bounds.Right;
            if (parent == null) return nativeRight;

            int rowTop = anchor.Bounds.Top - 8;
            int rowBottom = anchor.Bounds.Bottom + 10;

            foreach (Control c in parent.Controls)
            {
                if (c == null || c.IsDisposed || !c.Visible) continue;
                if (ReferenceEquals(c, anchor.Button)) continue;
                // Skipping the plugin's own buttons stops the undo and redo buttons from measuring
                // themselves, which would push them further right on every re-layout.
                if (IsPluginMissionToolbarControl(c)) continue;
                if (c is DataGridView) continue;
                // Right-anchored controls move with the container's width, so they are not treated
                // as part of the row.
                if ((c.Anchor & AnchorStyles.Right) == AnchorStyles.Right) continue;

                Rectangle r = c.Bounds;
                if (r.Right <= anchor.Bounds.Right) continue;
                if (r.Bottom < rowTop || r.Top > rowBottom) continue;
                if (r.Left > anchor.Bounds.Right + 260) continue;

                if (r.Right > nativeRight)
                    nativeRight = r.Right;
            }

            return nativeRight;
        }

        private static bool IsPluginMissionToolbarControl(Control c)
        {
            string name = c == null ? string.Empty : (c.Name ?? string.Empty);
            return string.Equals(name, "btnSaUndo", StringComparison.Ordinal)
                || string.Equals(name, "btnSaRedo", StringComparison.Ordinal)
                || string.Equals(name, "btnTakeoffSettings", StringComparison.Ordinal)
                || string.Equals(name, "btnCoordSysTransform", StringComparison.Ordinal)
                || string.Equals(name, "btnAngle", StringComparison.Ordinal)
                || string.Equals(name, "btnDeleteGeneratedTakeoff", StringComparison.Ordinal)
                || string.Equals(name, "btnDeleteGeneratedLanding", StringComparison.Ordinal)
                || string.Equals(name, "btnSaMissionToolsCompact", StringComparison.Ordinal);
        }
    }
}
