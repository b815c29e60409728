/*
 * Turns Ctrl+Z, Ctrl+Y and Ctrl+Shift+Z key presses into clicks on the owning UndoRedoButtons
 * through an application-wide WinForms message filter. Attach subscribes to the host's
 * HandleCreated, ParentChanged and Disposed events, so the bridge follows the host into whichever
 * form it ends up in, and then registers the filter. PreFilterMessage checks plugin activation,
 * the modifier keys, the active form, host focus and whether a text editor has focus before it
 * forwards a shortcut. Two flags, _shortcutDown and _buttonClickQueued, stop a held key or a
 * pending click from firing again; key-up, form deactivation and the owner's completion callback
 * clear them. Dispose runs once, whether it is called directly, on host disposal or when the form
 * closes, and removes every subscription.
 */
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.Controls;
using MissionPlanner.Controls.PreFlight;
using RotateWaypointsPlugin1;
using System;
using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.Remoting.Messaging;






namespace ZentaTia.History.UI
{
    /// <summary>
    /// Narrow WinForms-only keyboard shortcut bridge for Ctrl+Z / Ctrl+Y / Ctrl+Shift+Z.
    /// The bridge never changes history semantics; it only asks the owning
    /// Undo/Redo buttons to run when the host is active, visible and focused.
    /// </summary>
    internal sealed class UndoRedoKeyboardBridgeV44 : IMessageFilter, IDisposable
    {
        /// <summary>
        /// Win32 keyboard message ids. The SYS variants are also watched so that key-up releases
        /// and key-downs are handled however Windows routes them, although Alt chords are rejected
        /// later.
        /// </summary>
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;

        private readonly UndoRedoButtons _owner;
        private readonly Control _host;
        /// <summary>
        /// The form the host currently sits in. Only this form's Deactivate and FormClosed are
        /// subscribed, and shortcuts are forwarded only while it is the active form.
        /// </summary>
        private Form _form;
        private bool _filterAttached;
        /// <summary>
        /// Set on the first accepted key-down. It is cleared on key-up of Z, Y or Ctrl, on
        /// deactivation, or on detach. While it is set, further key-downs, including auto-repeat,
        /// are swallowed.
        /// </summary>
        private bool _shortcutDown;
        /// <summary>
        /// True from the moment a click is queued on the owner until OnButtonClickCompleted runs,
        /// so a second shortcut cannot queue another click in the meantime.
        /// </summary>
        private bool _buttonClickQueued;
        private bool _disposed;

        public UndoRedoKeyboardBridgeV44(UndoRedoButtons owner, Control host)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Does nothing once disposed, when the host is disposed, or when the filter is already
        /// registered. Handlers are removed before they are added, so calling again after a failed
        /// registration does not subscribe twice.
        /// </summary>
        public void Attach()
        {
            if (_disposed || _host.IsDisposed || _filterAttached)
            {
                return;
            }

            _host.HandleCreated -= OnHostReady;
            _host.ParentChanged -= OnHostReady;
            _host.Disposed -= OnHostDisposed;
            _host.HandleCreated += OnHostReady;
            _host.ParentChanged += OnHostReady;
            _host.Disposed += OnHostDisposed;

            // Binds to the form now if the host already has one; otherwise HandleCreated or
            // ParentChanged binds it later.
            AttachToCurrentForm();
            try
            {
                // If registration throws, _filterAttached stays false and PreFilterMessage ignores
                // every message, but a later Attach call can try again.
                Application.AddMessageFilter(this);
                _filterAttached = true;
            }
            catch
            {
                _filterAttached = false;
            }
        }

        private void OnHostReady(object sender, EventArgs e)
        {
            AttachToCurrentForm();
        }

        private void OnHostDisposed(object sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Uses the host itself if it is a Form, otherwise its containing form, and moves the
        /// Deactivate/FormClosed subscriptions there. It returns early when there is no form yet or
        /// the form is unchanged, so repeated ParentChanged events do not stack handlers.
        /// </summary>
        private void AttachToCurrentForm()
        {
            if (_disposed || _host.IsDisposed)
            {
                return;
            }

            Form currentForm = _host as Form ?? _host.FindForm();
            if (currentForm == null || currentForm.IsDisposed || ReferenceEquals(_form, currentForm))
            {
                return;
            }

            // Detaching also clears both in-flight flags, so a move to a new form starts with no
            // held shortcut.
            DetachFromForm();
            _form = currentForm;
            _form.Deactivate += OnFormDeactivate;
            _form.FormClosed += OnFormClosed;
        }

        /// <summary>
        /// Returning true swallows the message so the focused control never sees it; returning
        /// false lets normal dispatch continue.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (_disposed || !_filterAttached)
            {
                return false;
            }

            if (!SaPluginActivationController.IsActive)
            {
                return false;
            }

            // Key-up is never swallowed. It only re-arms the bridge when Z, Y or a Ctrl key is
            // released, so releasing Shift alone keeps a held Ctrl+Shift+Z locked.
            if (m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYUP)
            {
                // The low 16 bits of wParam hold the virtual-key code.
                Keys releasedKey = (Keys)((int)m.WParam & 0xFFFF);
                if (releasedKey == Keys.Z || releasedKey == Keys.Y || releasedKey == Keys.ControlKey || releasedKey == Keys.LControlKey || releasedKey == Keys.RControlKey)
                {
                    _shortcutDown = false;
                }
                return false;
            }

            if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN)
            {
                return false;
            }

            Keys key = (Keys)((int)m.WParam & 0xFFFF);
            // Modifier state is read live from Control.ModifierKeys, not from the message.
            Keys modifiers = Control.ModifierKeys;
            bool control = (modifiers & Keys.Control) == Keys.Control;
            bool shift = (modifiers & Keys.Shift) == Keys.Shift;
            bool alt = (modifiers & Keys.Alt) == Keys.Alt;
            // Alt combinations are left alone, as is any key pressed without Ctrl.
            if (!control || alt)
            {
                return false;
            }

            // Ctrl+Z is undo; Ctrl+Y or Ctrl+Shift+Z is redo. Ctrl+Shift+Y matches neither and
            // passes through.
            bool undoShortcut = key == Keys.Z && !shift;
            bool redoShortcut = (key == Keys.Y && !shift) || (key == Keys.Z && shift);
            if (!undoShortcut && !redoShortcut)
            {
                return false;
            }

            Form active = Form.ActiveForm;
            if (!IsMissionUndoContext(active))
            {
                return false;
            }

            // Do not rewrite native text editing shortcuts inside focused edit surfaces.
            if (IsTextEditingContext(active))
            {
                return false;
            }

            // Swallow auto-repeat while a synchronous history callback is running.
            if (_shortcutDown || _buttonClickQueued)
            {
                return true;
            }

            // Set before asking the owner, so even a declined shortcut blocks auto-repeat until
            // the key is released.
            _shortcutDown = true;
            // The shortcut is still consumed when the owner declines, so it does not fall through
            // to other handlers; the outcome is logged with the shortcut name.
            if (!_owner.CanForwardKeyboardToButtonV44(undoShortcut))
            {
                SaBinaryBlackBoxLog.Record("UndoRedo", "KeyboardShortcut.ConsumedNoAction", SaBinaryBlackBoxLog.Level.Info,
                    "shortcut", undoShortcut ? "Ctrl+Z" : (key == Keys.Y ? "Ctrl+Y" : "Ctrl+Shift+Z"),
                    "reason", "UnifiedUndoButtonDisabled");
                return true;
            }

            _buttonClickQueued = true;
            string shortcut = undoShortcut ? "Ctrl+Z" : (key == Keys.Y ? "Ctrl+Y" : "Ctrl+Shift+Z");
            // Passes OnButtonClickCompleted as the completion callback. If the owner reports that
            // it could not queue the click, the flag is reset at once because no callback will
            // come.
            if (!_owner.BeginInvokeKeyboardButtonClickV44(undoShortcut, shortcut, OnButtonClickCompleted))
            {
                _buttonClickQueued = false;
            }

            return true;
        }

        /// <summary>
        /// True only when the active form is the bound form and the host is visible and holds focus
        /// somewhere in its subtree. A missing or disposed bound form triggers a rebind first. Any
        /// exception counts as false.
        /// </summary>
        private bool IsMissionUndoContext(Form activeForm)
        {
            try
            {
                if (activeForm == null || activeForm.IsDisposed)
                {
                    return false;
                }

                if (_form == null || _form.IsDisposed)
                {
                    AttachToCurrentForm();
                }

                if (_form == null || !ReferenceEquals(activeForm, _form))
                {
                    return false;
                }

                if (_host == null || _host.IsDisposed || !_host.Visible)
                {
                    return false;
                }

                return _host.ContainsFocus;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A key released after the form loses activation may never reach this filter, so the held
        /// flag is cleared here.
        /// </summary>
        private void OnFormDeactivate(object sender, EventArgs e)
        {
            _shortcutDown = false;
        }

        /// <summary>
        /// Closing the bound form ends the bridge for good; it is not rebound to another form.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            Dispose();
        }

        private void OnButtonClickCompleted()
        {
            _buttonClickQueued = false;
        }

        /// <summary>
        /// Finds the innermost focused control by following ActiveControl down through nested
        /// containers. It then reports whether that control is a text box, numeric spinner, combo
        /// box, or a grid with a cell being edited. Exceptions count as not editing.
        /// </summary>
        private static bool IsTextEditingContext(Form form)
        {
            try
            {
                Control focused = form == null ? null : form.ActiveControl;
                while (focused is ContainerControl container && container.ActiveControl != null)
                {
                    focused = container.ActiveControl;
                }

                // ContainerControl.ActiveControl can still point at the toolbar host
                // after focus moved into a hosted child control. Walk the physical
                // focus chain too.
                if (focused is ToolStrip toolbar)
                {
                    // Only the first hosted control that contains focus is taken.
                    foreach (ToolStripItem item in toolbar.Items)
                    {
                        if (item is ToolStripControlHost host && host.Control != null && host.Control.ContainsFocus)
                        {
                            focused = host.Control;
                            break;
                        }
                    }
                }

                if (focused is TextBoxBase)
                {
                    return true;
                }
                if (focused is NumericUpDown)
                {
                    return true;
                }
                if (focused is ComboBox)
                {
                    return true;
                }
                // A grid that only has focus, with no cell being edited, still lets the shortcut
                // drive the undo buttons.
                if (focused is DataGridView grid)
                {
                    if (grid.IsCurrentCellInEditMode)
                    {
                        return true;
                    }
                    if (grid.EditingControl != null && grid.EditingControl.ContainsFocus)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each unsubscribe is wrapped separately, so a failure in one does not stop the other or
        /// the state reset.
        /// </summary>
        private void DetachFromForm()
        {
            if (_form == null)
            {
                return;
            }

            try
            {
                _form.Deactivate -= OnFormDeactivate;
            }
            catch
            {
            }
            try
            {
                _form.FormClosed -= OnFormClosed;
            }
            catch
            {
            }
            _form = null;
            _shortcutDown = false;
            _buttonClickQueued = false;
        }

        /// <summary>
        /// The _disposed flag is set first, so message and event callbacks that arrive during
        /// teardown return early. Teardown removes the filter, the three host handlers and the form
        /// handlers.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            if (_filterAttached)
            {
                try
                {
                    Application.RemoveMessageFilter(this);
                }
                catch
                {
                }
                _filterAttached = false;
            }

            try
            {
                _host.HandleCreated -= OnHostReady;
            }
            catch
            {
            }
            try
            {
                _host.ParentChanged -= OnHostReady;
            }
            catch
            {
            }
            try
            {
                _host.Disposed -= OnHostDisposed;
            }
            catch
            {
            }
            DetachFromForm();
        }
    }
}
