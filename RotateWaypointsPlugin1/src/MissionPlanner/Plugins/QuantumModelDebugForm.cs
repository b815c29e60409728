/*
 * A small fixed-size debug window that logs the engine's Q9 value and can run one imaginary-time
 * step followed by a measure-and-correct pass. The static Current points at the most recently
 * constructed window and is cleared on close only if it still refers to that window. LogMessage is
 * the single output path for the buttons, SetEngine and outside callers; calls from other threads
 * are re-posted to the UI thread. Colours are taken from the owner on Load, and fonts are rescaled
 * on every Resize.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElroTec;

namespace MissionPlanner.Plugins
{
    public class QuantumModelDebugForm : Form
    {
        private ElroTec.ElroTecEngine _engine;

        private TextBox _txtLog;
        private Button _btnEval;
        private Button _btnStep;

        private Font _baseFont;

        private readonly int _baseWidth = 480;
        private readonly int _baseHeight = 320;

        public static QuantumModelDebugForm Current { get; private set; }

        public QuantumModelDebugForm(ElroTec.ElroTecEngine engine)
        {
            _engine = engine;
            // Current is set before the controls exist, so a LogMessage arriving through Current
            // during construction finds _txtLog null and is dropped.
            Current = this;

            InitializeComponent();

            // Captured after InitializeComponent, so resize scaling always starts from the initial
            // font rather than from a previously scaled one.
            _baseFont = this.Font;

            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            // Equal minimum and maximum sizes pin the outer size, so the user cannot drag the
            // window to another size.
            this.MinimumSize = new Size(556, 469);
            this.MaximumSize = new Size(556, 469);

            this.Load += QuantumModelDebugForm_Load;
            this.Resize += QuantumModelDebugForm_Resize;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // Current is cleared only while it still points here, so closing an older window
                // does not clear a newer one.
                if (ReferenceEquals(Current, this))
                {
                    Current = null;
                }
            }
            catch { }
            base.OnFormClosed(e);
        }

        public void SetEngine(ElroTec.ElroTecEngine engine)
        {
            // Later button clicks use the new engine. A null engine is accepted, and the buttons
            // then log that the engine is not initialised.
            _engine = engine;
            LogMessage("数学引擎已经连接。");
        }

        public void LogMessage(string message)
        {
            // Drops the message once the form is disposed or while the log box does not exist yet.
            if (_txtLog == null || this.IsDisposed || Disposing)
                return;

            // Off the UI thread, the call re-posts itself with BeginInvoke and returns. If the
            // handle is gone, the message is lost instead of throwing.
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action<string>(LogMessage), message); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                return;
            }

            string line = string.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, message);
            _txtLog.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Lays out a 480x320 client area. The log keeps a 10 px margin and leaves 90 px at the
        /// bottom, where both buttons sit 60 px up. The anchors keep the log stretching with the
        /// form and the buttons pinned bottom-left.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.ClientSize = new Size(_baseWidth, _baseHeight);
            this.Text = "QuantumFlight 9.3 数学调试窗口";
            this.StartPosition = FormStartPosition.CenterParent;

            _txtLog = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(10, 10),
                Size = new Size(_baseWidth - 20, _baseHeight - 90)
            };
            _txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            _btnEval = new Button
            {
                Text = "计算当前 Q9",
                Location = new Point(10, _baseHeight - 60),
                Size = new Size(120, 40)
            };
            _btnEval.Click += _btnEval_Click;
            _btnEval.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            _btnStep = new Button
            {
                Text = "虚时间 + 测量 一步",
                Location = new Point(150, _baseHeight - 60),
                Size = new Size(180, 40)
            };
            _btnStep.Click += _btnStep_Click;
            _btnStep.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            this.Controls.Add(_txtLog);
            this.Controls.Add(_btnEval);
            this.Controls.Add(_btnStep);

            this.ResumeLayout(false);
        }

        private void QuantumModelDebugForm_Load(object sender, EventArgs e)
        {
            // Runs at Load rather than in the constructor, so an Owner assigned after construction
            // is used.
            ApplyThemeFromOwner();
        }

        private void QuantumModelDebugForm_Resize(object sender, EventArgs e)
        {
            try
            {
                // Scales by the smaller of the two ratios to 480x320. A 720x400 client gives scale
                // 1.25; with a 9 pt base font, maxPx is 14 and the new size is 9 + 0.25 × 5 =
                // 10.25. Below scale 1 the size shrinks in proportion but stays at least 8, and
                // from scale 2 upward it stays at maxPx.
                float scaleX = (float)this.ClientSize.Width / _baseWidth;
                float scaleY = (float)this.ClientSize.Height / _baseHeight;
                float scale = Math.Min(scaleX, scaleY);

                float basePx = _baseFont.Size;
                float maxPx = Math.Max(basePx + 4f, 14f);

                float newSize;
                if (scale <= 1f)
                {
                    newSize = basePx * scale;
                    if (newSize < 8f) newSize = 8f;
                }
                else
                {
                    float t = Math.Min(scale - 1f, 1f);
                    newSize = basePx + t * (maxPx - basePx);
                }

                Font newFont = new Font(_baseFont.FontFamily, newSize, _baseFont.Style);
                this.Font = newFont;
                _txtLog.Font = newFont;
                _btnEval.Font = newFont;
                _btnStep.Font = newFont;
            }
            catch { }
        }

        private void ApplyThemeFromOwner()
        {
            try
            {
                Form owner = this.Owner;
                if (owner != null)
                {
                    this.BackColor = owner.BackColor;
                    this.ForeColor = owner.ForeColor;
                    _txtLog.BackColor = owner.BackColor;
                    _txtLog.ForeColor = owner.ForeColor;
                    _btnEval.BackColor = owner.BackColor;
                    _btnEval.ForeColor = owner.ForeColor;
                    _btnStep.BackColor = owner.BackColor;
                    _btnStep.ForeColor = owner.ForeColor;
                }
                else
                {
                    this.BackColor = SystemColors.Control;
                    this.ForeColor = SystemColors.ControlText;
                    _txtLog.BackColor = SystemColors.Window;
                    _txtLog.ForeColor = SystemColors.WindowText;
                    _btnEval.BackColor = SystemColors.Control;
                    _btnEval.ForeColor = SystemColors.ControlText;
                    _btnStep.BackColor = SystemColors.Control;
                    _btnStep.ForeColor = SystemColors.ControlText;
                }
            }
            catch { }
        }

        private void _btnEval_Click(object sender, EventArgs e)
        {
            try
            {
                // Without an initialised engine, the handler logs a line and skips the call.
                if (_engine == null || !_engine.IsModelInitialized)
                {
                    LogMessage("【Q9】引擎未初始化，无法计算。");
                    return;
                }

                double q = _engine.EvaluateQ9();
                LogMessage(string.Format("【Q9】当前总能量 Q9 = {0:F6}", q));
            }
            catch (Exception ex)
            {
                LogMessage("【Q9】计算出错：" + ex.Message);
            }
        }

        private void _btnStep_Click(object sender, EventArgs e)
        {
            try
            {
                if (_engine == null || !_engine.IsModelInitialized)
                {
                    LogMessage("【步进】引擎未初始化，无法演化。");
                    return;
                }

                // Q9 is read only after both the step with argument 0.1 and the
                // measure-and-correct pass, so the logged value reflects both.
                _engine.QuantumImaginaryTimeStep(0.1);
                _engine.QuantumMeasureAndCorrect();
                double q = _engine.EvaluateQ9();
                LogMessage(string.Format("【步进】执行一次虚时间 + 测量修正后，Q9 = {0:F6}", q));
            }
            catch (Exception ex)
            {
                LogMessage("【步进】演化出错：" + ex.Message);
            }
        }
    }
}
