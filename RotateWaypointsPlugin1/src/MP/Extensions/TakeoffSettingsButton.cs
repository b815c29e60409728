/*
 * Adds a button beside a reference button in the same parent, copying its size, font and, for a
 * Button, its flat style, and re-raises each click as TakeoffSettingsClicked. The private
 * constructor means instances only come from Create, which sizes, positions and attaches the
 * button in one step.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MP.Extensions
{
    public sealed class TakeoffSettingsButton : Button
    {
        public event EventHandler TakeoffSettingsClicked;

        private TakeoffSettingsButton()
        {
            this.Name = "btnTakeoffSettings";
            this.Text = "起飞设置";
            this.AutoSize = true;
            this.UseVisualStyleBackColor = true;
            this.TabStop = true;
            // Subscribers receive this button as sender and EventArgs.Empty, not the original
            // click arguments.
            this.Click += (s, e) => TakeoffSettingsClicked?.Invoke(this, EventArgs.Empty);
        }

        public static TakeoffSettingsButton Create(Control parent, Control referenceButton)
        {
            if (parent == null) throw new ArgumentNullException("parent");
            if (referenceButton == null) throw new ArgumentNullException("referenceButton");

            TakeoffSettingsButton b = new TakeoffSettingsButton();
            // The left edge (X) is set 225 pixels past the reference's right edge, on the same
            // top; a reference with Right 100 gives X 325.
            int targetRight = referenceButton.Right + 225;
            int targetTop = referenceButton.Top;

            b.Size = referenceButton.Size;
            b.Font = referenceButton.Font;

            // FlatStyle is copied only when the reference is a Button; any other control leaves
            // the default.
            Button base_btn = referenceButton as Button;
            if (base_btn != null)
                b.FlatStyle = base_btn.FlatStyle;

            b.Location = new Point(targetRight, targetTop);
            parent.Controls.Add(b);
            b.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            return b;
        }
    }
}
