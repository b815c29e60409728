/*
 * A small dark dialog that gathers an insert index, a base index, a generation mode, a heading and
 * a distance, and keeps them in step both ways with the shared WaypointGenBridge.State object. The
 * two index combo boxes are bound through WaypointGenBridge.AttachNativeWaypointBinding. Binding
 * is retried on construction, on show, on every activation and after each generation. Generating
 * first checks that binding succeeded and both lists have a selection, then copies the indexes
 * into the state and calls WaypointGenBridge.Generate. State changes raised off the UI thread are
 * marshalled back to it, and closing unsubscribes from the state and releases the combo binding.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.Cuda;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using RelativeInsertWaypointsPlugin;

namespace RelativeInsertWaypointsPlugin
{
    public class MiniInsertToolForm : Form
    {
        /// <summary>
        /// Kept opaque here; it is only handed to the bridge calls.
        /// </summary>
        private readonly object _host;

        private ComboBox _cbJ;
        private ComboBox _cbBase;
        private ComboBox _cbMode;

        private TextBox _txtHeading;
        private TextBox _txtDist;

        private Button _btnGenerate;
        private PropertyChangedEventHandler _stateChangedHandler;
        /// <summary>
        /// Holds 0 or 1, so at most one deferred binding refresh is queued at a time.
        /// </summary>
        private int _bindingRefreshPosted;

        private void AttachSelectAllOnEnter(TextBox tb)
        {
            if (tb == null) return;
            tb.Enter += delegate(object s, EventArgs e) {
                TextBox t = s as TextBox;
                if (t == null) return;
                // Deferring with BeginInvoke runs SelectAll after the Enter event and the focus
                // handling that follows it, so caret placement does not undo the selection.
                t.BeginInvoke(new Action(delegate {
                    if (!string.IsNullOrEmpty(t.Text)) t.SelectAll();
                }));
            };
        }

        public MiniInsertToolForm(object host)
        {
            _host = host;
              Text = "方位角+距离";

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = new Size(380, 315);
            BackColor = Color.FromArgb(36, 36, 36);

            TableLayoutPanel tlp = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                ColumnCount = 2,
                RowCount = 6
            };

            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));

            tlp.Controls.Add(MakeLabel("插入序号 (j)"), 0, 0);
            _cbJ = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            _cbJ.TabStop = false;
            tlp.Controls.Add(_cbJ, 1, 0);

            tlp.Controls.Add(MakeLabel("基准点"), 0, 1);
            _cbBase = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            _cbBase.TabStop = false;
            tlp.Controls.Add(_cbBase, 1, 1);

            tlp.Controls.Add(MakeLabel("生成模式"), 0, 2);
            _cbMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            // Item order matters: indexes 0, 1 and 2 map to "mp", "closure" and "high" in
            // BindToState, and back again in ApplyStateChangeToUi.
            _cbMode.Items.Add("MP精确模式（默认）");
            _cbMode.Items.Add("闭合图形/网格");
            _cbMode.Items.Add("高精度模式");
            // This runs before BindToState subscribes, so the default selection is not written
            // into the state.
            _cbMode.SelectedIndex = 0;
            _cbMode.TabStop = false;
            tlp.Controls.Add(_cbMode, 1, 2);

            tlp.Controls.Add(MakeLabel("方位角 (°)"), 0, 3);
            _txtHeading = new TextBox
            {
                Dock = DockStyle.Fill,
                Text = ""
            };
            AttachSelectAllOnEnter(_txtHeading);
            tlp.Controls.Add(_txtHeading, 1, 3);

            tlp.Controls.Add(MakeLabel("距离 (m)"), 0, 4);
            _txtDist = new TextBox
            {
                Dock = DockStyle.Fill,
                Text = ""
            };
            AttachSelectAllOnEnter(_txtDist);
            tlp.Controls.Add(_txtDist, 1, 4);

            _btnGenerate = new Button
            {
                Text = "生成航点",
                AutoSize = false,
                Height = 36,
                MinimumSize = new Size(0, 36),
                MaximumSize = new Size(10000, 36),
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Dock = DockStyle.None,
                BackColor = Color.YellowGreen,
                ForeColor = Color.White,
                Margin = new Padding(8, 8, 8, 8),
                TabStop = false
            };
            _btnGenerate.Click += delegate {
                GenerateFromUi();
            };

            this.Controls.Add(tlp);
            // Row 5 holds the generate button spanning both columns.
            tlp.Controls.Add(_btnGenerate, 0, 5);
            tlp.SetColumnSpan(_btnGenerate, 2);

            // Pressing Enter in either text box triggers generation.
            AcceptButton = _btnGenerate;

            // Where Tab reaches KeyDown, it is consumed and focus moves to the other text box, so
            // Tab cycles only between heading and distance.
            _txtHeading.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    _txtDist.Focus();
                }
            };
            _txtDist.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    _txtHeading.Focus();
                }
            };

            // Subscribing before the first refresh lets selections set during binding flow into
            // the state.
            BindToState();
            TryRefreshNativeBinding();
            UpdateHighPrecisionActions();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            TryRefreshNativeBinding();
            // An immediate refresh plus one queued behind pending messages, covering a host whose
            // waypoint list is not yet ready when the form appears.
            PostNativeBindingRefresh();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            TryRefreshNativeBinding();
        }

        /// <summary>
        /// Returns the bridge's result, or false when the form is disposed or the call throws, so
        /// callers treat every failure as "not ready".
        /// </summary>
        private bool TryRefreshNativeBinding()
        {
            if (IsDisposed) return false;
            try
            {
                return WaypointGenBridge.AttachNativeWaypointBinding(_host, _cbJ, _cbBase);
            }
            catch
            {
                return false;
            }
        }

        private void PostNativeBindingRefresh()
        {
            if (IsDisposed || !IsHandleCreated) return;
            // Exchange sets the flag and returns its old value; if it was already 1, a refresh is
            // pending and this call does nothing. The flag is cleared in finally once the queued
            // refresh runs, or in catch if BeginInvoke throws, so a failure never blocks later
            // posts.
            if (Interlocked.Exchange(ref _bindingRefreshPosted, 1) != 0) return;
            try
            {
                BeginInvoke(new Action(delegate {
                    try
                    {
                        if (!IsDisposed)
                            TryRefreshNativeBinding();
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _bindingRefreshPosted, 0);
                    }
                }));
            }
            catch
            {
                Interlocked.Exchange(ref _bindingRefreshPosted, 0);
            }
        }

        private bool IsHighPrecisionSelected()
        {
            // Index 2 is the third mode item.
            return _cbMode != null && _cbMode.SelectedIndex == 2;
        }

        private void UpdateHighPrecisionActions()
        {
        }

        private void GenerateFromUi()
        {
            // Binding is attempted first; a failure, an empty list or a missing selection shows
            // the notice, queues another refresh and generates nothing.
            if (!TryRefreshNativeBinding() || _cbJ.Items.Count == 0 || _cbBase.Items.Count == 0
                || _cbJ.SelectedIndex < 0 || _cbBase.SelectedIndex < 0)
            {
                PostNativeBindingRefresh();
                MessageBox.Show(
                    this,
                    "航点列表正在初始化或切换，插入序号/基准点尚未就绪。请保持在飞行计划界面后再试。",
                    "方位角+距离",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            WaypointGenState st = WaypointGenBridge.State;
            // The indexes are copied here even though the change handlers also write them, so the
            // state matches the combos at the moment of generation.
            st.InsertIndex = _cbJ.SelectedIndex;
            st.BaseIndex = _cbBase.SelectedIndex;
            WaypointGenBridge.Generate(_host);
            // Queues a rebind after Generate so the combo boxes are refreshed against the host
            // again.
            PostNativeBindingRefresh();
        }

        private void BindToState()
        {
            WaypointGenState st = WaypointGenBridge.State;

            // A -1 (no selection) is never written, so clearing a combo keeps the stored index.
            _cbJ.SelectedIndexChanged += delegate {
                if (_cbJ.SelectedIndex >= 0)
                    st.InsertIndex = _cbJ.SelectedIndex;
            };
            _cbBase.SelectedIndexChanged += delegate {
                if (_cbBase.SelectedIndex >= 0)
                    st.BaseIndex = _cbBase.SelectedIndex;
            };

            if (_cbMode != null)
            {
                _cbMode.SelectedIndexChanged += delegate {
                    if (_cbMode.SelectedIndex == 2)
                        st.SemanticMode = "high";
                    else if (_cbMode.SelectedIndex == 1)
                        st.SemanticMode = "closure";
                    else
                        st.SemanticMode = "mp";
                    UpdateHighPrecisionActions();
                };
            }

            // Heading and distance are stored as raw text; no parsing happens in this form.
            _txtHeading.TextChanged += delegate {
                st.HeadingDeg = _txtHeading.Text;
            };
            _txtDist.TextChanged += delegate {
                st.DistanceM = _txtDist.Text;
            };
            // Kept in a field so OnFormClosed can remove it; the state is reached statically
            // through WaypointGenBridge and would otherwise keep calling a closed form.
            _stateChangedHandler = delegate(object s, PropertyChangedEventArgs e) {
                if (IsDisposed) return;
                string propertyName = e != null ? e.PropertyName : null;
                // Raised off the UI thread with a handle present, the update is queued with
                // BeginInvoke and any exception from queuing is ignored; otherwise it is applied
                // directly.
                if (IsHandleCreated && InvokeRequired)
                {
                    try
                    {
                        BeginInvoke(new Action(delegate {
                            ApplyStateChangeToUi(st, propertyName);
                        }));
                    }
                    catch { }
                    return;
                }
                ApplyStateChangeToUi(st, propertyName);
            };
            st.PropertyChanged += _stateChangedHandler;
        }

        private void ApplyStateChangeToUi(WaypointGenState st, string propertyName)
        {
            if (IsDisposed || st == null) return;
            // Every branch writes a control only when the value is in range and differs, which
            // avoids redundant writes and a loop through the control's change handler back into
            // the state.
            if (propertyName == "InsertIndex" && _cbJ.Items.Count > 0)
            {
                int index = st.InsertIndex;
                if (index >= 0 && index < _cbJ.Items.Count && _cbJ.SelectedIndex != index)
                    _cbJ.SelectedIndex = index;
            }
            else if (propertyName == "BaseIndex" && _cbBase.Items.Count > 0)
            {
                int index = st.BaseIndex;
                if (index >= 0 && index < _cbBase.Items.Count && _cbBase.SelectedIndex != index)
                    _cbBase.SelectedIndex = index;
            }
            else if (propertyName == "SemanticMode")
            {
                // Several aliases are accepted: " High " becomes "high" and gives index 2,
                // "closure" gives 1, and null or any other text gives 0.
                string mode = (st.SemanticMode ?? "mp").Trim().ToLowerInvariant();
                int index = (mode == "high" || mode == "highprecision" || mode == "precision" || mode == "高精度" || mode == "高精度模式") ? 2
                            : (mode == "closure" ? 1 : 0);
                // The Items.Count check guards against an index the combo cannot hold.
                if (_cbMode != null && _cbMode.Items.Count > index && _cbMode.SelectedIndex != index)
                    _cbMode.SelectedIndex = index;
                UpdateHighPrecisionActions();
            }
            else if (propertyName == "HeadingDeg")
            {
                // Comparing first avoids resetting the caret and raising TextChanged when the text
                // is already equal.
                if (_txtHeading.Text != st.HeadingDeg)
                    _txtHeading.Text = st.HeadingDeg;
            }
            else if (propertyName == "DistanceM")
            {
                if (_txtDist.Text != st.DistanceM)
                    _txtDist.Text = st.DistanceM;
            }
        }

        /// <summary>
        /// Each cleanup step has its own try, so a failure in one skips neither the other nor
        /// base.OnFormClosed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (_stateChangedHandler != null)
                {
                    WaypointGenBridge.State.PropertyChanged -= _stateChangedHandler;
                    _stateChangedHandler = null;
                }
            }
            catch { }
            try
            {
                WaypointGenBridge.ReleaseComboBinding(_cbJ, _cbBase);
            }
            catch { }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// White text keeps labels readable on the dark background.
        /// </summary>
        private Label MakeLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White
            };
        }
    }
}
