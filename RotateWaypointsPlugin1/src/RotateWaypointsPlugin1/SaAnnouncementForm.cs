/*
 * Shows an announcement in a fixed-size dialog with a bold heading, a line giving the severity
 * level and publication time, a read-only scrolling body, and one button that closes it with an OK
 * result. The constructor sets the window's size first and then places each control relative to
 * ClientSize, anchoring the controls so they follow the window's edges. Two static helpers read
 * the severity string, ignoring case and surrounding whitespace, to pick the window caption and
 * the level text. The second helper also formats the timestamp.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    internal sealed class SaAnnouncementForm : Form
    {
        internal SaAnnouncementForm(String title, String content, String severity, String publishedAtUtc)
        {
            // A null, blank or unrecognised severity falls through to the default caption.
            Text = BuildWindowTitle(severity);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Width = 620;
            Height = 430;
            MinimumSize = new Size(520, 340);
            Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);

            // ClientSize already reflects the Width and Height set above, so each control keeps a
            // 22-pixel margin on both sides, 44 in total.
            var titleLabel = new Label
            {
                AutoSize = false,
                Left = 22,
                Top = 18,
                Width = ClientSize.Width - 44,
                Height = 34,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = new Font(Font, FontStyle.Bold),
                Text = String.IsNullOrWhiteSpace(title) ? "系统公告" : title.Trim()
            };

            var metaLabel = new Label
            {
                AutoSize = false,
                Left = 22,
                Top = 55,
                Width = ClientSize.Width - 44,
                Height = 24,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Text = BuildMeta(severity, publishedAtUtc)
            };

            // The body starts at 84 and ends 58 pixels above the client bottom. That leaves room
            // for the button, whose top is 44 from the bottom and whose height is 30, giving a
            // 14-pixel bottom margin.
            var contentBox = new TextBox
            {
                Left = 22,
                Top = 84,
                Width = ClientSize.Width - 44,
                Height = ClientSize.Height - 142,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                BackColor = SystemColors.Window,
                Text = content ?? String.Empty
            };

            var okButton = new Button
            {
                Text = "知道了",
                Width = 92,
                Height = 30,
                Left = ClientSize.Width - 114,
                Top = ClientSize.Height - 44,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.OK
            };
            // The handler sets DialogResult itself before closing, so the caller sees OK however
            // the click arrives.
            okButton.Click += (sender, args) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };

            // Making the same button both accept and cancel means Enter and Escape also dismiss
            // the dialog with OK.
            AcceptButton = okButton;
            CancelButton = okButton;

            Controls.Add(titleLabel);
            Controls.Add(metaLabel);
            Controls.Add(contentBox);
            Controls.Add(okButton);
        }

        private static String BuildWindowTitle(String severity)
        {
            // Mapping null to an empty string lets the switch run without a null check and land on
            // the default case.
            switch ((severity ?? String.Empty).Trim().ToLowerInvariant())
            {
                case "critical":
                    return "紧急公告";
                case "warning":
                    return "重要公告";
                default:
                    return "系统公告";
            }
        }

        private static String BuildMeta(String severity, String publishedAtUtc)
        {
            String level;
            switch ((severity ?? String.Empty).Trim().ToLowerInvariant())
            {
                case "critical":
                    level = "紧急";
                    break;
                case "warning":
                    level = "重要";
                    break;
                default:
                    level = "普通";
                    break;
            }

            DateTime publishedAt;
            // A time with no zone is read as UTC and the result is kept in UTC, so ToLocalTime
            // shifts it to the machine's zone, shown to the minute. Null or unparsable input
            // yields an empty string.
            var publishedText = DateTime.TryParse(
                publishedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out publishedAt)
                ? publishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : String.Empty;

            // With no usable time, the meta line shows only the level.
            return String.IsNullOrWhiteSpace(publishedText)
                ? $"级别：{level}"
                : $"级别：{level}    发布时间：{publishedText}";
        }
    }
}
