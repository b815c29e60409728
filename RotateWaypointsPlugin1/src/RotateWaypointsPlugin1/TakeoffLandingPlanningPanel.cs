/*
 * Wraps the shared takeoff/landing section in a dark panel with a title header and a close button,
 * and forwards state calls from the side-panel host to that section. The section gets EnsureAccess
 * instead of the gate itself. EnsureAccess reads _accessGate at call time, so Configure can swap
 * the gate for a panel that already exists. Closing deactivates the section and raises
 * CloseRequested, and leaves hiding to the subscriber.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace RotateWaypointsPlugin1
{
    internal sealed class TakeoffLandingPlanningPanel : UserControl
    {
        private static readonly Color Back = Color.FromArgb(30, 31, 32);
        private static readonly Color Header = Color.FromArgb(38, 39, 40);
        private static readonly Color TextColor = Color.FromArgb(235, 238, 240);
        private static readonly Color SubText = Color.FromArgb(176, 180, 184);
        /// <summary>
        /// Not readonly because Configure replaces it; null means access is always granted.
        /// </summary>
        private Func<IWin32Window, Boolean> _accessGate;
        private readonly WaypointPlanningPanel.TakeoffLandingSection _section;
        private readonly Button _close;
        internal event EventHandler CloseRequested;

        internal TakeoffLandingPlanningPanel(Func<IWin32Window, Boolean> accessGate)
        {
            _accessGate = accessGate;
            BackColor = Back;
            ForeColor = TextColor;
            MinimumSize = new Size(377, 0);
            AutoScaleMode = AutoScaleMode.Dpi;

            // The title (Fill) is added before the close button (Right), so the button is docked
            // first and the title takes the remaining width.
            Panel header = new Panel { Dock = DockStyle.Top, Height = 47, BackColor = Header, Padding = new Padding(13, 0, 8, 0) };
            Label title = new Label
            {
                Dock = DockStyle.Fill,
                Text = "\u8d77\u964d\u822a\u7ebf",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = TextColor,
                BackColor = Header,
                Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold)
            };
            _close = new Button
            {
                Dock = DockStyle.Right,
                Width = 47,
                Text = "\u00d7",
                FlatStyle = FlatStyle.Flat,
                ForeColor = SubText,
                BackColor = Header,
                Font = new Font("Segoe UI", 11f),
                TabStop = false
            };
            _close.FlatAppearance.BorderSize = 0;
            _close.Click += Close_Click;
            header.Controls.Add(title);
            header.Controls.Add(_close);

            _section = new WaypointPlanningPanel.TakeoffLandingSection(EnsureAccess) { Dock = DockStyle.Fill };

            // The Fill section is added before the Top header; WinForms docks the header first,
            // and the section fills the rest.
            Controls.Add(_section);
            Controls.Add(header);
        }

        internal void Configure(Func<IWin32Window, Boolean> accessGate)
        {
            // A null gate is ignored so an earlier gate is not cleared by mistake.
            if (accessGate != null) _accessGate = accessGate;
        }

        internal void RefreshMissionState()
        {
            try { _section.RefreshMissionState(); }
            catch { }
        }

        internal void Deactivate()
        {
            try { _section.Deactivate(); }
            catch { }
        }

        internal void PrepareForHostShutdown()
        {
            try { _section.PrepareForHostShutdown(); }
            catch { }
        }

        /// <summary>
        /// With no owner the panel itself is passed to the gate. A gate that throws counts as
        /// denied access.
        /// </summary>
        private Boolean EnsureAccess(IWin32Window owner)
        {
            try { return _accessGate == null || _accessGate(owner ?? this); }
            catch { return false; }
        }

        /// <summary>
        /// Deactivates before raising CloseRequested, so the section is already inactive when the
        /// handler hides the panel.
        /// </summary>
        private void Close_Click(Object sender, EventArgs e)
        {
            try { Deactivate(); }
            catch { }
            EventHandler handler = CloseRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void Dispose(Boolean disposing)
        {
            // Unhooks the close handler only on explicit disposal, then lets the base class
            // dispose the child controls.
            if (disposing) _close.Click -= Close_Click;
            base.Dispose(disposing);
        }
    }
}
