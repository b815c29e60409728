/*
 * Adds a flat, green "坐标系转换" button to a given parent control and places it beside the parent's
 * direct child whose text is "在下方添加", or at a fixed corner when no such child exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MPGroundStation
{
    /// <summary>
    /// 创建“坐标系转换”按钮
    /// </summary>
    public class CustomMpButton : Button
    {
        /// <summary>
        /// Styles, sizes, positions and adds itself to the parent in one step, so the caller needs
        /// no separate Controls.Add. A null parent throws before any styling.
        /// </summary>
        public CustomMpButton(Control parent)
        {
            if (parent == null)
                throw new ArgumentNullException("parent");

            // 按钮样式初始化
            this.Text = "坐标系转换";
            this.BackColor = Color.FromArgb(170, 215, 0);
            this.ForeColor = Color.Black;
            this.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Regular);
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.TabStop = false;   // 按钮本体不参与 Tab 链
            // The hover color equals the normal color, so the flat button does not change when
            // hovered. Only pressing darkens it.
            this.FlatAppearance.MouseOverBackColor = this.BackColor;
            this.FlatAppearance.MouseDownBackColor = Color.FromArgb(150, 200, 0);

            this.Size = new Size(90, 32);
            // 优先参考“在下方添加”按钮右侧对齐
            Control anchor = FindControlByText(parent, "在下方添加");
            // The position is taken from the anchor's Right and Top once, at construction. Later
            // moves of the anchor do not move this button.
            if (anchor != null)
            {
                // 右侧偏移 325，与垂直顶部大致对齐
                this.Location = new Point(anchor.Right + 325, anchor.Top);
            }
            else
            {
                this.Location = new Point(10, 10);
            }

            parent.Controls.Add(this);
        }

        /// <summary>在直接子控件中查找文字相同的控件</summary>
        private Control FindControlByText(Control parent, string text)
        {
            // Searches only direct children, not nested containers. The first exact,
            // case-sensitive text match wins, and null means no match.
            foreach (Control child in parent.Controls)
            {
                if (child.Text == text)
                    return child;
            }
            return null;
        }
    }
}
