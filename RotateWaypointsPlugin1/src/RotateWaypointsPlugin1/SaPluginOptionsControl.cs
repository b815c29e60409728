/*
 * Builds a settings page with two cards: a support chat that sends typed messages through
 * SaSecureSupportClient, and a diagnostics card that shows and triggers uploads through
 * SaBlackBoxUploadClient. The constructor creates every child and wires its events. Resize and
 * VisibleChanged then drive ArrangeLayout, which sizes both cards and hands off to
 * ArrangeChatCard, ArrangeBlackBoxCard and ReflowChatBubbles. A 5-second timer refreshes the
 * upload status while the page is visible. Two Interlocked flags stop overlapping sends and upload
 * requests, and Dispose cancels a token that an in-flight send observes. Nested controls do their
 * own painting through the shared RoundedRect helper.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Plugin 设置页原生图形界面。
    /// 设计重点是内置后台加密支持会话：消息、登录账号和设备绑定一起加密传输。
    /// </summary>
    internal sealed class SaPluginOptionsControl : UserControl
    {
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so its handler can write to the status
        /// labels directly. Dispose stops and disposes it.
        /// </summary>
        private readonly System.Windows.Forms.Timer _statusTimer;
        private readonly Label _title;
        private readonly Label _subtitle;
        private readonly RoundedPanel _chatCard;
        private readonly RoundedPanel _blackBoxCard;
        private readonly Label _chatTitle;
        private readonly StatusBadge _secureBadge;
        private readonly FlowLayoutPanel _chatHistory;
        private readonly TextBox _messageBox;
        private readonly Label _messageCount;
        private readonly Label _sendStatus;
        private readonly FlatActionButton _sendButton;
        private readonly Label _blackBoxState;
        private readonly Label _blackBoxQueue;
        private readonly Label _blackBoxLastUpload;
        private readonly Label _blackBoxTransport;
        private readonly FlatActionButton _uploadButton;
        private readonly FlatActionButton _refreshButton;
        /// <summary>
        /// Set to 1 while SendMessageAsync runs and back to 0 when it ends. The Enter key and the
        /// send button both call that method, so a second trigger during a send returns at once.
        /// </summary>
        private int _sending;
        /// <summary>
        /// The same 0/1 guard for RequestBlackBoxUpload, set and cleared with Interlocked calls.
        /// </summary>
        private int _uploadRequesting;
        /// <summary>
        /// Its token is passed to SaSecureSupportClient.SendMessageAsync. Dispose cancels it, so a
        /// send still waiting when the page is torn down is told to stop.
        /// </summary>
        private readonly CancellationTokenSource _disposeCancellation = new CancellationTokenSource();
        /// <summary>
        /// Holds the bubbles in the order they were added to _chatHistory. ReflowChatBubbles walks
        /// this list, and ScrollChatToBottom uses its last entry.
        /// </summary>
        private readonly List<ChatBubble> _chatBubbles = new List<ChatBubble>();
        /// <summary>
        /// Re-entry guard for ArrangeLayout. While a pass is running, any nested call (for example
        /// from a Resize raised during the pass) returns without doing anything.
        /// </summary>
        private bool _arranging;

        internal SaPluginOptionsControl()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Back;
            ForeColor = TextColor;
            Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Regular);
            DoubleBuffered = true;
            Dock = DockStyle.Fill;
            TabStop = false;
            // Scrolling is vertical only: ArrangeLayout sets AutoScrollMinSize with width 0, and
            // the horizontal bar is disabled here.
            AutoScroll = true;
            AutoScrollMargin = Size.Empty;
            HorizontalScroll.Enabled = false;

            // No child is docked or anchored. Every position and size comes from ArrangeLayout and
            // its two card helpers.
            _title = CreateLabel("插件设置", 25F, FontStyle.Regular, TextColor);
            _subtitle = CreateLabel("加密支持会话与诊断数据回传", 9.5F, FontStyle.Regular, SubText);
            Controls.Add(_title);
            Controls.Add(_subtitle);

            _chatCard = CreateCard();
            _blackBoxCard = CreateCard();
            Controls.Add(_chatCard);
            Controls.Add(_blackBoxCard);

            _chatTitle = CreateLabel("后台支持", 15F, FontStyle.Bold, TextColor);
            _chatCard.Controls.Add(_chatTitle);
            _secureBadge = new StatusBadge
            {
                Text = "\uD83D\uDD12 TLS 加密",
                BackFill = Color.FromArgb(30, 74, 56),
                ForeColor = Success
            };
            _chatCard.Controls.Add(_secureBadge);

            // The hint is kept only in a local variable. Its Name lets ArrangeChatCard find it
            // again through _chatCard.Controls["ChatHint"].
            Label chatHint = CreateLabel("在这里直接与后台支持沟通。消息会绑定当前登录账号和设备，并通过加密通道发送。", 9F, FontStyle.Regular, SubText);
            chatHint.Name = "ChatHint";
            _chatCard.Controls.Add(chatHint);

            // Top-down flow with no wrapping puts each bubble on its own row. The left or right
            // side comes from the left margin that ReflowChatBubbles assigns.
            _chatHistory = new FlowLayoutPanel
            {
                AutoScroll = true,
                BackColor = Color.FromArgb(36, 37, 44),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(12),
                TabStop = false
            };
            _chatHistory.HorizontalScroll.Enabled = false;
            // A width change alters how wide each bubble may be, so the bubbles are re-measured
            // whenever the history panel is resized.
            _chatHistory.Resize += delegate
            {
                ReflowChatBubbles();
            };
            _chatCard.Controls.Add(_chatHistory);

            // MaxLength 600 is the limit shown by the "/ 600" counter. Longer pasted text is cut
            // by the TextBox itself.
            _messageBox = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(35, 36, 43),
                ForeColor = TextColor,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular),
                MaxLength = 600,
                AcceptsReturn = true,
                AcceptsTab = false
            };
            // The handler reads _messageCount, which is assigned further down. It runs only on
            // later text edits, by which time the field is set.
            _messageBox.TextChanged += delegate
            {
                _messageCount.Text = _messageBox.TextLength.ToString(CultureInfo.InvariantCulture) + " / 600";
            };
            // Enter without Shift sends. SuppressKeyPress keeps that Enter from also inserting a
            // newline. Shift+Enter is not handled here, so AcceptsReturn adds a line break.
            // SendMessageAsync catches its own exceptions, so the awaited task does not fault this
            // async handler.
            _messageBox.KeyDown += async (sender, e) =>
            {
                if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    e.SuppressKeyPress = true;
                    await SendMessageAsync();
                }
            };
            _chatCard.Controls.Add(_messageBox);

            _messageCount = CreateLabel("0 / 600", 8.5F, FontStyle.Regular, SubText);
            _messageCount.TextAlign = ContentAlignment.MiddleRight;
            _chatCard.Controls.Add(_messageCount);
            _sendStatus = CreateLabel("Enter 发送，Shift + Enter 换行", 8.7F, FontStyle.Regular, SubText);
            _sendStatus.AutoEllipsis = true;
            _chatCard.Controls.Add(_sendStatus);

            _sendButton = new FlatActionButton
            {
                Text = "发送",
                SkinBack = Color.FromArgb(29, 99, 134),
                HoverBack = Color.FromArgb(37, 120, 162),
                ForeColor = Color.White
            };
            // Clicking runs the same send path as the Enter key. The _sending flag makes a click
            // during a send a no-op.
            _sendButton.Click += async (sender, e) => await SendMessageAsync();
            _chatCard.Controls.Add(_sendButton);

            // Seeds the history with one incoming (left-aligned) bubble. This gives
            // ScrollChatToBottom a bubble to target from the start.
            AddChatBubble("系统", "这里是加密支持会话。您发送的内容仅用于问题排查，不会自动上传密码、航线文件或地图数据。", false, "会话已就绪", SubText);

            Label blackBoxTitle = CreateLabel("黑匣子诊断回传", 15F, FontStyle.Bold, TextColor);
            // Named so ArrangeBlackBoxCard can look it up by name, since no field holds it.
            blackBoxTitle.Name = "BlackBoxTitle";
            _blackBoxCard.Controls.Add(blackBoxTitle);
            Label blackBoxDescription = CreateLabel("一键安全封口当前诊断日志并加入加密上传队列。现有限速、身份验证、完整性校验与失败重试保持不变。", 9F, FontStyle.Regular, SubText);
            blackBoxDescription.Name = "BlackBoxDescription";
            _blackBoxCard.Controls.Add(blackBoxDescription);

            _blackBoxState = CreateValueLine("状态：正在读取…");
            _blackBoxQueue = CreateValueLine("待上传：正在读取…");
            _blackBoxLastUpload = CreateValueLine("最近完成：正在读取…");
            _blackBoxTransport = CreateValueLine("传输：TLS 加密通道");
            _blackBoxCard.Controls.Add(_blackBoxState);
            _blackBoxCard.Controls.Add(_blackBoxQueue);
            _blackBoxCard.Controls.Add(_blackBoxLastUpload);
            _blackBoxCard.Controls.Add(_blackBoxTransport);

            _uploadButton = new FlatActionButton
            {
                Text = "一键回传黑匣子",
                SkinBack = Color.FromArgb(47, 98, 66),
                HoverBack = Color.FromArgb(58, 120, 81),
                ForeColor = Color.White
            };
            // RequestBlackBoxUpload runs synchronously on the UI thread, so the page waits until
            // the client call returns.
            _uploadButton.Click += delegate
            {
                RequestBlackBoxUpload();
            };
            _blackBoxCard.Controls.Add(_uploadButton);

            _refreshButton = new FlatActionButton
            {
                Text = "刷新状态",
                SkinBack = Color.FromArgb(58, 59, 68),
                HoverBack = CardHover,
                ForeColor = TextColor
            };
            _refreshButton.Click += delegate
            {
                RefreshBlackBoxStatus();
            };
            _blackBoxCard.Controls.Add(_refreshButton);

            Resize += delegate
            {
                ArrangeLayout();
            };
            // Each time the page becomes visible it relays out, re-reads the status, scrolls the
            // chat and focuses the input.
            VisibleChanged += delegate
            {
                if (Visible)
                {
                    ActivatePage();
                }
            };

            // Fires every 5000 ms. Ticks while the page is hidden are skipped, so the status is
            // only polled while it can be seen.
            _statusTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _statusTimer.Tick += delegate
            {
                if (Visible)
                {
                    RefreshBlackBoxStatus();
                }
            };
            _statusTimer.Start();

            // The first layout and status read happen here, before any Resize or VisibleChanged
            // arrives.
            ArrangeLayout();
            RefreshBlackBoxStatus();
        }

        /// <summary>
        /// Host-callable refresh, also run from VisibleChanged. It returns early once disposed,
        /// because every step touches child controls. A failure to set focus is swallowed.
        /// </summary>
        internal void ActivatePage()
        {
            if (IsDisposed)
            {
                return;
            }
            ArrangeLayout();
            RefreshBlackBoxStatus();
            ScrollChatToBottom();
            try { _messageBox.Focus(); } catch { }
        }

        /// <summary>停止定时器并取消未完成的发送，防止父页面反复附加后泄漏。</summary>
        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before base.Dispose tears down the child controls its Tick
            // handler writes to.
            if (disposing)
            {
                try { _statusTimer.Stop(); _statusTimer.Dispose(); } catch { }
                // Cancel is called before the source is disposed, so a send waiting on the token
                // sees the cancellation. After its await, SendMessageAsync checks IsDisposed
                // before touching controls.
                try { _disposeCancellation.Cancel(); _disposeCancellation.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>按当前 DPI、滚动条和客户区宽度统一重算四块主体的尺寸位置。</summary>
        private void ArrangeLayout()
        {
            // At 96 DPI with a 1200 px client area and no vertical bar: margin 34, contentWidth
            // max(560, 1200-68) = 1132, and x = max(21, (1200-1132)/2) = 34. The content is
            // centred, and x equals the margin once the viewport is wide enough.
            if (_arranging || IsDisposed)
            {
                return;
            }

            _arranging = true;
            // Layout is held for the whole pass, so the scroll position read below is not clamped
            // halfway through by the layout that each child's new bounds would raise.
            SuspendLayout();
            try
            {
                int margin = Scale(34);
                int gap = Scale(21);
                int verticalScrollWidth = VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
                int viewportWidth = Math.Max(1, ClientSize.Width - verticalScrollWidth);
                int viewportHeight = Math.Max(1, ClientSize.Height);
                int contentWidth = Math.Max(560, viewportWidth - margin * 2);
                int x = Math.Max(Scale(21), (viewportWidth - contentWidth) / 2);

                // Child locations are relative to the scrolled display area, so every y is offset
                // by the current scroll position, which is zero or negative.
                int scrollY = AutoScrollPosition.Y;
                _title.Bounds = new Rectangle(x, scrollY + Scale(14), contentWidth, Scale(48));
                _subtitle.Bounds = new Rectangle(x + Scale(2), scrollY + Scale(60), contentWidth, Scale(28));

                int top = Scale(101);
                // Cards fill the viewport height below the title band (101 px) and above a 28 px
                // bottom margin, but are never shorter than 430 scaled px.
                int cardHeight = Math.Max(Scale(430), viewportHeight - top - Scale(28));
                int virtualHeight;

                if (contentWidth >= Scale(820))
                {
                    // Side-by-side layout splits the width by the golden ratio. With contentWidth
                    // 1132 and gap 21: round(1111 × 0.618…) = 687 left, so 1132-21-687 = 424
                    // right. The left card is never narrower than Scale(500).
                    int leftWidth = (int)Math.Round((contentWidth - gap) * 0.61803398875);
                    leftWidth = Math.Max(Scale(500), leftWidth);
                    int rightWidth = contentWidth - gap - leftWidth;
                    _chatCard.Bounds = new Rectangle(x, top + scrollY, leftWidth, cardHeight);
                    _blackBoxCard.Bounds = new Rectangle(x + leftWidth + gap, top + scrollY, rightWidth, cardHeight);
                    virtualHeight = top + cardHeight + Scale(28);
                }
                else
                {
                    // Stacked layout gives the chat card 64% of cardHeight, at least Scale(440),
                    // and the diagnostics card the rest, at least Scale(290). With a 700 px
                    // viewport: cardHeight 571, chat max(440, 365) = 440, diagnostics max(290,
                    // 110) = 290. The cards then overflow and the page scrolls.
                    int chatHeight = Math.Max(Scale(440), (int)Math.Round(cardHeight * 0.64));
                    int blackBoxHeight = Math.Max(Scale(290), cardHeight - chatHeight - gap);
                    _chatCard.Bounds = new Rectangle(x, top + scrollY, contentWidth, chatHeight);
                    _blackBoxCard.Bounds = new Rectangle(x, top + scrollY + chatHeight + gap, contentWidth, blackBoxHeight);
                    // Bottom is in scrolled coordinates, so subtracting scrollY converts it back.
                    // In the example, 101+440+21+290+28 = 880 px of virtual height.
                    virtualHeight = _blackBoxCard.Bottom - scrollY + Scale(28);
                }

                // Width 0 means only the height drives the scroll range. In the side-by-side case
                // the height is top + cardHeight + 28, which is at least the viewport height.
                AutoScrollMinSize = new Size(0, virtualHeight);
                // The card interiors are laid out after the card bounds are set, because both
                // helpers read the cards' new ClientSize.
                ArrangeChatCard();
                ArrangeBlackBoxCard();
            }
            finally
            {
                // Runs even if a step throws, so layout is never left suspended and the re-entry
                // flag is always cleared.
                ResumeLayout(true);
                _arranging = false;
            }
        }

        /// <summary>
        /// Lays out the chat card from both ends. The header rows are fixed at the top, the input
        /// row is pinned to the bottom, and the history panel stretches between them with a minimum
        /// of Scale(150).
        /// </summary>
        private void ArrangeChatCard()
        {
            int pad = Scale(21);
            int w = Math.Max(1, _chatCard.ClientSize.Width);
            int h = Math.Max(1, _chatCard.ClientSize.Height);
            // Looked up by the name set in the constructor. If the hint is missing, it is simply
            // not positioned.
            Control hint = _chatCard.Controls["ChatHint"];
            _chatTitle.Bounds = new Rectangle(pad, Scale(16), Math.Max(120, w - Scale(180)), Scale(34));
            // The badge is right-aligned 144 scaled px from the card edge, but never left of the
            // padding on a narrow card.
            _secureBadge.Bounds = new Rectangle(Math.Max(pad, w - Scale(144)), Scale(17), Scale(122), Scale(30));
            if (hint != null)
            {
                hint.Bounds = new Rectangle(pad, Scale(52), Math.Max(120, w - pad * 2), Scale(44));
            }

            int inputHeight = Scale(112);
            int historyTop = Scale(101);
            // The history ends 15 scaled px above the input row, which takes the bottom
            // Scale(112): a 68 px text box plus the status line below it.
            int historyBottom = h - inputHeight - Scale(15);
            _chatHistory.Bounds = new Rectangle(pad, historyTop, Math.Max(160, w - pad * 2), Math.Max(Scale(150), historyBottom - historyTop));

            int inputTop = h - inputHeight;
            // For a 687 px card at 96 DPI: the text box is 687-42-94 = 551 wide (x 21 to 572), and
            // the send button starts at 687-21-82 = 584, leaving a 12 px gap.
            _messageBox.Bounds = new Rectangle(pad, inputTop, Math.Max(120, w - pad * 2 - Scale(94)), Scale(68));
            _sendButton.Bounds = new Rectangle(w - pad - Scale(82), inputTop, Scale(82), Scale(68));
            _sendStatus.Bounds = new Rectangle(pad, inputTop + Scale(73), Math.Max(120, w - pad * 2 - Scale(100)), Scale(25));
            _messageCount.Bounds = new Rectangle(w - pad - Scale(92), inputTop + Scale(73), Scale(92), Scale(25));
            // The history width may have changed, so bubble widths are recomputed here as well as
            // from the history Resize event.
            ReflowChatBubbles();
        }

        /// <summary>
        /// Stacks the title, the description and four status lines down from the top, then puts the
        /// two buttons side by side near the bottom of the card.
        /// </summary>
        private void ArrangeBlackBoxCard()
        {
            int pad = Scale(21);
            int w = Math.Max(1, _blackBoxCard.ClientSize.Width);
            int h = Math.Max(1, _blackBoxCard.ClientSize.Height);
            Control title = _blackBoxCard.Controls["BlackBoxTitle"];
            Control desc = _blackBoxCard.Controls["BlackBoxDescription"];
            if (title != null)
            {
                title.Bounds = new Rectangle(pad, Scale(17), w - pad * 2, Scale(34));
            }
            if (desc != null)
            {
                desc.Bounds = new Rectangle(pad, Scale(53), w - pad * 2, Scale(65));
            }

            // The four value lines start at Scale(126) and are Scale(29) apart. At 96 DPI, y ends
            // at 213 for the last line.
            int y = Scale(126);
            int lineH = Scale(29);
            _blackBoxState.Bounds = new Rectangle(pad, y, w - pad * 2, lineH);
            y += lineH;
            _blackBoxQueue.Bounds = new Rectangle(pad, y, w - pad * 2, lineH);
            y += lineH;
            _blackBoxLastUpload.Bounds = new Rectangle(pad, y, w - pad * 2, lineH);
            y += lineH;
            _blackBoxTransport.Bounds = new Rectangle(pad, y, w - pad * 2, lineH);

            // Buttons sit 65 scaled px above the card bottom, but never closer than 42 px below
            // the top of the last status line. At 96 DPI that floor is 255.
            int buttonTop = Math.Max(y + Scale(42), h - Scale(65));
            int gap = Scale(10);
            // Each button takes half of the inner width after the gap. For a 424 px card:
            // (424-42-10)/2 = 186, so the refresh button spans 217 to 403, ending at the right
            // padding.
            int width = Math.Max(Scale(110), (w - pad * 2 - gap) / 2);
            _uploadButton.Bounds = new Rectangle(pad, buttonTop, width, Scale(42));
            _refreshButton.Bounds = new Rectangle(pad + width + gap, buttonTop, width, Scale(42));
        }

        /// <summary>在发送队列中提交消息，并把结果显示在气泡和状态行中。</summary>
        private async Task SendMessageAsync()
        {
            // CompareExchange sets the flag only if it was 0. Every return path after this point
            // sets it back to 0.
            if (Interlocked.CompareExchange(ref _sending, 1, 0) != 0)
            {
                return;
            }
            string message = NormalizeMessage(_messageBox.Text);
            // NormalizeMessage turns null into an empty string, so an empty or whitespace-only box
            // ends here without adding a bubble.
            if (message.Length == 0)
            {
                SetSendStatus("请输入消息后再发送。", Warning);
                Interlocked.Exchange(ref _sending, 0);
                return;
            }

            // The bubble is added before the network call and shows a pending status. Later steps
            // change only its status line, through SetDeliveryStatus.
            ChatBubble outgoing = AddChatBubble("我", message, true, "正在加密发送…", Warning);
            try
            {
                // Input and button stay disabled during the await. The finally block re-enables
                // them.
                _sendButton.Enabled = false;
                _messageBox.Enabled = false;
                SetSendStatus("正在建立加密连接…", Warning);
                // The await starts on the UI thread, so the code after it resumes there through
                // the WinForms synchronization context, and the controls can be touched directly.
                SaSecureSupportClient.SendResult result = await SaSecureSupportClient.SendMessageAsync(message, _disposeCancellation.Token);
                // The page may have been disposed while waiting. Returning here still runs the
                // finally block, which skips the UI and only resets the flag.
                if (IsDisposed)
                {
                    return;
                }
                if (result.Ok)
                {
                    outgoing.SetDeliveryStatus("已送达后台 · " + DateTime.Now.ToString("HH:mm", CultureInfo.CurrentCulture), Success);
                    SetSendStatus("消息已送达，后台回复将在此会话中显示。", Success);
                    // The box is cleared only on success, so the text of a failed message stays in
                    // place for another try.
                    _messageBox.Clear();
                }
                else
                {
                    string detail = result.Message;
                    // A positive status code is appended to the client's message. For example,
                    // Message "x" with StatusCode 503 is shown as "x（HTTP 503）".
                    if (result.StatusCode > 0)
                    {
                        detail += "（HTTP " + result.StatusCode.ToString(CultureInfo.InvariantCulture) + "）";
                    }
                    outgoing.SetDeliveryStatus("发送失败", Danger);
                    SetSendStatus(detail, Danger);
                }
            }
            catch
            {
                // This also catches cancellation from Dispose. In that case IsDisposed is true and
                // nothing is shown.
                if (!IsDisposed)
                {
                    outgoing.SetDeliveryStatus("发送失败", Danger);
                    SetSendStatus("消息暂未送达，请稍后重试。", Danger);
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    _sendButton.Enabled = true;
                    _messageBox.Enabled = true;
                    _messageBox.Focus();
                }
                // Reset last, after the controls are re-enabled, so a new send cannot start before
                // the UI is restored.
                Interlocked.Exchange(ref _sending, 0);
            }
        }

        /// <summary>新增聊天气泡，并让自动换行高度影响历史区的虚拟尺寸。所有写入均在 UI 线程边界内调用。</summary>
        private ChatBubble AddChatBubble(string sender, string text, bool outgoing, string status, Color statusColor)
        {
            // Returns the bubble so the caller can update its delivery status later. The list and
            // the panel get the bubble in the same order, and ReflowChatBubbles sizes it before
            // the scroll.
            ChatBubble bubble = new ChatBubble(sender, text, outgoing, status, statusColor);
            _chatBubbles.Add(bubble);
            _chatHistory.Controls.Add(bubble);
            ReflowChatBubbles();
            ScrollChatToBottom();
            return bubble;
        }

        /// <summary>历史区宽度变化时同步更新所有气泡边界，保留发送方左右区分。</summary>
        private void ReflowChatBubbles()
        {
            if (_chatHistory == null || _chatHistory.IsDisposed)
            {
                return;
            }

            // The scroll bar width is subtracted whether or not the bar is showing. Because of
            // this, bubble widths and outgoing offsets stay the same when the bar appears or
            // disappears.
            int availableWidth = Math.Max(Scale(220), _chatHistory.ClientSize.Width - _chatHistory.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            // Example: a client width of 645, padding 24 and a 17 px bar give 604 available, so a
            // bubble may be at most round(604 × 0.78) = 471 wide.
            int maximumBubbleWidth = Math.Max(Scale(220), (int)Math.Round(availableWidth * 0.78));
            foreach (ChatBubble bubble in _chatBubbles)
            {
                if (bubble == null || bubble.IsDisposed)
                {
                    continue;
                }
                int width = bubble.MeasurePreferredWidth(maximumBubbleWidth);
                // Outgoing bubbles are pushed right by a left margin, so their right edge lines up
                // with availableWidth. With 604 available, a 300 px bubble gets margin 304.
                // Incoming bubbles stay at 0.
                int left = bubble.Outgoing ? Math.Max(0, availableWidth - width) : 0;
                bubble.Width = width;
                bubble.Margin = new Padding(left, Scale(6), 0, Scale(6));
                // Called explicitly because the bubble's Resize handler, which also recalculates,
                // does not fire when the width is unchanged.
                bubble.RecalculateHeight();
            }
        }

        private void ScrollChatToBottom()
        {
            try
            {
                // Targets the last bubble in _chatBubbles. With no bubbles nothing happens, and
                // any exception from scrolling is ignored.
                if (_chatBubbles.Count > 0)
                {
                    _chatHistory.ScrollControlIntoView(_chatBubbles[_chatBubbles.Count - 1]);
                }
            }
            catch { }
        }

        /// <summary>请求一次黑匣子回传调度，并在状态行显示结果，用户无需接触文件目录或终端。</summary>
        private void RequestBlackBoxUpload()
        {
            // A second request while one is running returns at once. The button is disabled for
            // the duration and re-enabled in finally.
            if (Interlocked.CompareExchange(ref _uploadRequesting, 1, 0) != 0)
            {
                return;
            }
            try
            {
                _uploadButton.Enabled = false;
                string detail;
                // Passes the log directory from SaBinaryBlackBoxLog and a fixed string argument.
                // The boolean result chooses the colour, and detail becomes the status text.
                bool completed = SaBlackBoxUploadClient.RequestImmediateUpload(SaBinaryBlackBoxLog.LogDirectory, "manual-plugin-options", out detail);
                _blackBoxState.ForeColor = completed ? Success : Warning;
                // The detail is flattened to one line and cut to 90 characters. The next
                // RefreshBlackBoxStatus, from the timer within 5 s while visible, replaces it with
                // the translated phase.
                _blackBoxState.Text = "状态：" + SafeUserLine(detail, 90);
            }
            catch
            {
                _blackBoxState.ForeColor = Danger;
                _blackBoxState.Text = "状态：启动回传失败，请稍后重试";
            }
            finally
            {
                _uploadButton.Enabled = true;
                Interlocked.Exchange(ref _uploadRequesting, 0);
            }
        }

        /// <summary>刷新页面的回传状态：当前阶段、待上传队列和最近完成时间。</summary>
        private void RefreshBlackBoxStatus()
        {
            if (IsDisposed)
            {
                return;
            }
            try
            {
                // Polled on the UI thread by the timer, by the refresh button, by ActivatePage and
                // once at construction. Each call takes a fresh snapshot for the same log
                // directory.
                SaBlackBoxUploadClient.UploadStatusSnapshot snapshot = SaBlackBoxUploadClient.GetStatusSnapshot(SaBinaryBlackBoxLog.LogDirectory);
                // An active upload overrides whatever phase string the snapshot reports. See
                // TranslatePhase.
                string phase = TranslatePhase(snapshot.Phase, snapshot.Uploading);
                _blackBoxState.ForeColor = snapshot.Uploading ? Warning : TextColor;
                _blackBoxState.Text = "状态：" + phase;
                _blackBoxQueue.Text = "待上传：" + snapshot.PendingFileCount.ToString(CultureInfo.InvariantCulture) + " 个文件，" + FormatBytes(snapshot.PendingBytes);
                // The UTC completion time is converted to local time. A suffix is added only when
                // the snapshot marks it as confirmed by the server.
                _blackBoxLastUpload.Text = snapshot.LastCompletedUtc.HasValue
                    ? "最近完成：" + snapshot.LastCompletedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture) + (snapshot.ServerVisibilityConfirmed ? "（服务器已确认）" : string.Empty)
                    : "最近完成：暂无成功回执";
                _blackBoxTransport.Text = "传输：TLS 加密通道";
            }
            catch
            {
                // On any failure the state line shows a warning. The queue and last-upload lines
                // keep their previous text, and the transport line is rewritten as in the success
                // path.
                _blackBoxState.ForeColor = Warning;
                _blackBoxState.Text = "状态：暂时无法读取上传状态";
                _blackBoxTransport.Text = "传输：TLS 加密通道";
            }
        }

        private void SetSendStatus(string text, Color color)
        {
            if (_sendStatus == null || _sendStatus.IsDisposed)
            {
                return;
            }
            // Null text becomes empty. The early return covers calls made once the label is gone.
            _sendStatus.Text = text ?? string.Empty;
            _sendStatus.ForeColor = color;
        }

        private static RoundedPanel CreateCard()
        {
            // BorderColor repeats the RoundedPanel default. Radius 12 is passed to RoundedRect
            // when the card paints.
            return new RoundedPanel { BackColor = Card, BorderColor = Border, Radius = 12 };
        }

        private static Label CreateLabel(string text, float size, FontStyle style, Color color)
        {
            return new Label
            {
                AutoSize = false,
                Text = text,
                ForeColor = color,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", size, style),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private static Label CreateValueLine(string text)
        {
            Label label = CreateLabel(text, 9.2F, FontStyle.Regular, TextColor);
            // Value lines have a fixed height and width, so long text ends in an ellipsis instead
            // of wrapping.
            label.AutoEllipsis = true;
            return label;
        }

        /// <summary>
        /// Maps the snapshot's phase string to a display line. An upload in progress takes priority
        /// over any phase.
        /// </summary>
        private static string TranslatePhase(string phase, bool uploading)
        {
            if (uploading)
            {
                return "正在加密回传";
            }
            // Matching ignores case and surrounding spaces, so " Completed " hits the "completed"
            // case.
            switch ((phase ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "scheduled":
                    return "回传任务已排队";
                case "attempt-start":
                    return "正在准备上传";
                case "checking-auth":
                    return "正在验证上传身份";
                case "checking-envelope":
                    return "正在验证加密密钥";
                case "writer-rotated":
                    return "日志已安全封口";
                case "session-request":
                    return "正在建立上传会话";
                case "chunk-upload":
                    return "正在上传加密分块";
                case "complete-request":
                    return "正在提交完整性确认";
                case "completed":
                    return "最近一次回传完成";
                case "deferred":
                    return "等待下一次重试";
                case "auth-wait":
                    return "等待有效登录或本地授权证明";
                case "envelope-wait":
                    return "等待加密公钥";
                case "no-candidate":
                    return "等待可上传日志";
                default:
                    // Null or blank phases show the idle text. Any other unrecognized phase shows
                    // a generic waiting text.
                    return string.IsNullOrWhiteSpace(phase) ? "空闲" : "等待上传任务";
            }
        }

        /// <summary>
        /// Uses binary units and one decimal: 512 → "512 B", 1536 → "1.5 KB", 5242880 → "5.0 MB".
        /// There is no unit above MB, so 2 GiB shows as "2048.0 MB". Invariant culture always
        /// prints a dot as the decimal separator.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024L)
            {
                return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            }
            if (bytes < 1024L * 1024L)
            {
                return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            }
            return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>清除无法安全表示和无用的控制字符，同时保留正常换行与多行专家描述。</summary>
        private static string NormalizeMessage(string value)
        {
            // Removes NULs, turns CRLF and lone CR into LF, and trims whitespace from both ends. A
            // null value gives an empty string.
            string input = (value ?? string.Empty).Replace("\0", string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            // Each pass shortens runs of three or more newlines, repeating until at most two
            // remain. Five newlines become four, then three, then two.
            while (input.Contains("\n\n\n"))
            {
                input = input.Replace("\n\n\n", "\n\n");
            }
            return input;
        }

        private static string SafeUserLine(string value, int max)
        {
            // Makes text fit on one status line. CR, LF and NUL become spaces, and repeated spaces
            // are collapsed, so "a\r\nb" becomes "a  b" and then "a b".
            string input = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("\0", " ").Trim();
            while (input.Contains("  "))
            {
                input = input.Replace("  ", " ");
            }
            // Cut to at most max UTF-16 characters, with no ellipsis added.
            return input.Length <= max ? input : input.Substring(0, max);
        }

        private int Scale(int value)
        {
            // Sizes are written for 96 DPI. At 144 DPI the factor is 1.5, so Scale(34) is 51.
            // Results never drop below 1. The screen's DPI is read through GDI+, since
            // Control.DeviceDpi (.NET 4.7) is missing from Mono's WinForms.
            float dpi;
            using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) dpi = screen.DpiX;
            float factor = dpi > 0 ? dpi / 96.0F : 1.0F;
            return Math.Max(1, (int)Math.Round(value * factor));
        }

        /// <summary>
        /// Builds a closed path with quarter-circle corners of the given radius. Callers own the
        /// returned path and dispose it through using blocks.
        /// </summary>
        private static GraphicsPath RoundedRect(Rectangle rect, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int d = Math.Max(2, radius * 2);
            // d is the corner diameter, at least 2. When the rectangle is no larger than one
            // diameter in width or height, a plain rectangle is returned instead.
            if (rect.Width <= d || rect.Height <= d)
            {
                path.AddRectangle(rect);
                return path;
            }
            // Corners are added clockwise from top-left: each arc sweeps 90°, GDI+ joins
            // consecutive arcs with straight edges, and CloseFigure adds the left edge.
            path.AddArc(rect.X, rect.Y, d, d, 180F, 90F);
            path.AddArc(rect.Right - d, rect.Y, d, d, 270F, 90F);
            path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0F, 90F);
            path.AddArc(rect.X, rect.Bottom - d, d, d, 90F, 90F);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// The palette is shared by the page and all nested controls. Changing a value here
        /// recolours every place that uses it.
        /// </summary>
        private static readonly Color Back = Color.FromArgb(32, 33, 40);
        private static readonly Color Card = Color.FromArgb(43, 44, 52);
        private static readonly Color CardHover = Color.FromArgb(52, 53, 62);
        private static readonly Color Border = Color.FromArgb(67, 68, 78);
        private static readonly Color TextColor = Color.FromArgb(244, 244, 244);
        private static readonly Color SubText = Color.FromArgb(184, 184, 192);
        private static readonly Color Success = Color.FromArgb(111, 214, 138);
        private static readonly Color Warning = Color.FromArgb(241, 203, 121);
        private static readonly Color Danger = Color.FromArgb(255, 138, 138);
        private static readonly Color OutgoingBubble = Color.FromArgb(24, 78, 114);
        private static readonly Color SystemBubble = Color.FromArgb(53, 54, 64);

        /// <summary>
        /// A panel with the sender name, the message and a status line stacked vertically. It is
        /// laid out by hand rather than auto-sized, so its height follows its width.
        /// </summary>
        private sealed class ChatBubble : Panel
        {
            private readonly Label _sender;
            private readonly Label _message;
            private readonly Label _status;

            internal bool Outgoing { get; private set; }

            internal ChatBubble(string sender, string message, bool outgoing, string status, Color statusColor)
            {
                Outgoing = outgoing;
                // The Outgoing flag chooses both the fill colour and, in ReflowChatBubbles, the
                // side the bubble is placed on.
                BackColor = outgoing ? OutgoingBubble : SystemBubble;
                Padding = new Padding(12, 9, 12, 8);
                Margin = new Padding(0, 6, 0, 6);
                DoubleBuffered = true;

                _sender = new Label
                {
                    AutoSize = false,
                    Text = sender ?? string.Empty,
                    ForeColor = outgoing ? Color.FromArgb(168, 221, 248) : SubText,
                    BackColor = Color.Transparent,
                    Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                // UseMnemonic false makes an ampersand in the message show as typed, instead of
                // being treated as an access-key marker.
                _message = new Label
                {
                    AutoSize = false,
                    Text = message ?? string.Empty,
                    ForeColor = TextColor,
                    BackColor = Color.Transparent,
                    Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Regular),
                    TextAlign = ContentAlignment.TopLeft,
                    UseMnemonic = false
                };
                _status = new Label
                {
                    AutoSize = false,
                    Text = status ?? string.Empty,
                    ForeColor = statusColor,
                    BackColor = Color.Transparent,
                    Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Regular),
                    TextAlign = ContentAlignment.MiddleRight
                };
                Controls.Add(_sender);
                Controls.Add(_message);
                Controls.Add(_status);
                // Setting Height in RecalculateHeight raises Resize once more. That second pass
                // sees the same width and computes the same height, so no further resize follows.
                Resize += delegate
                {
                    RecalculateHeight();
                };
            }

            internal int MeasurePreferredWidth(int maximumWidth)
            {
                int minimumWidth = 220;
                // The message text plus two spaces is measured, wrapped at maximumWidth-24, then
                // 28 px is added for padding and slack. The result is clamped to the range 220 to
                // maximumWidth, so text measuring 30 px yields 58, which is raised to 220.
                int textWidth = TextRenderer.MeasureText(_message.Text + "  ", _message.Font, new Size(maximumWidth - 24, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Width + 28;
                return Math.Max(minimumWidth, Math.Min(maximumWidth, textWidth));
            }

            internal void RecalculateHeight()
            {
                int innerWidth = Math.Max(80, Width - Padding.Horizontal);
                Size messageSize = TextRenderer.MeasureText(_message.Text, _message.Font, new Size(innerWidth, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // Rows are stacked from the top padding: sender 20, gap 2, message, gap 3, status
                // 18, bottom padding 8. A message measuring 40 px gets height 44, so the bubble is
                // 9+20+2+44+3+18+8 = 104 tall.
                int messageHeight = Math.Max(24, messageSize.Height + 4);
                _sender.Bounds = new Rectangle(Padding.Left, Padding.Top, innerWidth, 20);
                _message.Bounds = new Rectangle(Padding.Left, _sender.Bottom + 2, innerWidth, messageHeight);
                _status.Bounds = new Rectangle(Padding.Left, _message.Bottom + 3, innerWidth, 18);
                Height = _status.Bottom + Padding.Bottom;
                Invalidate();
            }

            /// <summary>
            /// Changes only the status line. Bubble size and position stay the same.
            /// </summary>
            internal void SetDeliveryStatus(string text, Color color)
            {
                _status.Text = text ?? string.Empty;
                _status.ForeColor = color;
                _status.Invalidate();
            }

            /// <summary>
            /// The background is cleared to the parent's colour first, so the corners outside the
            /// rounded fill blend into the history panel.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                if (Parent != null)
                {
                    e.Graphics.Clear(Parent.BackColor);
                }
                using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), 10))
                using (SolidBrush brush = new SolidBrush(BackColor))
                {
                    e.Graphics.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// Card container that paints a rounded fill in its BackColor and then a one-pixel border
        /// in BorderColor, both using Radius.
        /// </summary>
        private sealed class RoundedPanel : Panel
        {
            internal int Radius { get; set; }
            internal Color BorderColor { get; set; }

            internal RoundedPanel()
            {
                // UserPaint with AllPaintingInWmPaint makes painting happen only in the overrides
                // below. ResizeRedraw repaints the whole card whenever its size changes.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Radius = 12;
                BorderColor = Border;
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The clear uses the page colour Back rather than Parent.BackColor. The corners
                // match the page only while the card sits on it.
                e.Graphics.Clear(Back);
                using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), Radius))
                using (SolidBrush brush = new SolidBrush(BackColor))
                {
                    e.Graphics.FillPath(brush, path);
                }
            }

            /// <summary>
            /// The border is drawn after base.OnPaint on the same path as the fill, so it traces
            /// the rounded outline exactly.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), Radius))
                using (Pen pen = new Pen(BorderColor))
                {
                    e.Graphics.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// Fully custom-painted label. BackFill is used in place of BackColor for the shape, and
        /// Text is centred with NoPrefix, so an ampersand shows as typed.
        /// </summary>
        private sealed class StatusBadge : Control
        {
            internal Color BackFill { get; set; }

            internal StatusBadge()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackFill = Color.FromArgb(30, 74, 56);
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), 15))
                using (SolidBrush brush = new SolidBrush(BackFill))
                {
                    e.Graphics.FillPath(brush, path);
                }
                TextRenderer.DrawText(e.Graphics, Text ?? string.Empty, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>
        /// Owner-drawn button with a hover colour and a grey disabled look. Selectable plus TabStop
        /// let it take keyboard focus.
        /// </summary>
        private sealed class FlatActionButton : Control
        {
            private bool _hover;

            internal Color SkinBack { get; set; }
            internal Color HoverBack { get; set; }

            internal FlatActionButton()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
                TabStop = true;
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
                SkinBack = Card;
                HoverBack = CardHover;
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                _hover = true;
                Invalidate();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                _hover = false;
                Invalidate();
                base.OnMouseLeave(e);
            }

            /// <summary>
            /// Enter and Space raise Click through OnClick, the same as a mouse click, so keyboard
            /// users reach the same handlers.
            /// </summary>
            protected override void OnKeyDown(KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                {
                    OnClick(EventArgs.Empty);
                    e.Handled = true;
                }
                base.OnKeyDown(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Disabled wins over hover. While the send or upload is running, the button is
                // grey even under the mouse.
                Color fill = Enabled ? (_hover ? HoverBack : SkinBack) : Color.FromArgb(58, 58, 61);
                using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), 8))
                using (SolidBrush brush = new SolidBrush(fill))
                {
                    e.Graphics.FillPath(brush, path);
                }
                TextRenderer.DrawText(e.Graphics, Text ?? string.Empty, Font, ClientRectangle, Enabled ? ForeColor : Color.FromArgb(136, 136, 136), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }
    }
}
