/*
 * Creates a flat green button with fixed text, font and size, and adds it to the given parent when
 * one is passed. Its mouse overrides only call the base handlers, so it behaves like an ordinary
 * Button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MPWaypointTool
{
    public class GreenMpButton : Button
    {
        private Control _parent; // 宿主容器

        public GreenMpButton(Control parent)
        {
            _parent = parent;

            this.Text = "夹角";
            this.BackColor = Color.FromArgb(148, 206, 42);
            this.ForeColor = Color.Black;
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.Font = new Font("Microsoft YaHei", 11, FontStyle.Regular, GraphicsUnit.Point);
            this.TabStop = false;

            this.Size = new Size(100, 38);
            this.Enabled = true;

            // With a null parent the button is not placed anywhere, and the caller must add it to
            // a container.
            _parent?.Controls.Add(this);
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            base.OnMouseDown(mevent);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
        }
    }
}
