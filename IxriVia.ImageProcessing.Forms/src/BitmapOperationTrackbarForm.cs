using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using IxriVia.Mathematics;
using IxriVia.Utilities;
using IxriVia.Utilities.GUI;
using System.Threading.Tasks;
using IxriVia.Win32;
using System.Globalization;

namespace IxriVia.ImageProcessing.Forms
{
    /// <summary>
    /// Formulář, parametrů operace je možné nastavovat posouvačem.
    /// </summary>
    public partial class BitmapOperationTrackbarForm : BitmapOperationForm
    {
        private static readonly Dictionary<string, List<float>> _prevValues = new Dictionary<string, List<float>>();

        private static int _nextParamValue;
        protected static int FirstParamValue { get { _nextParamValue = 1; return 0; } }
        protected static int NextParamValue { get { return _nextParamValue++; } }

        private bool _gpuTagVisible;
        public bool GPUTagVisible
        {
            get { return _gpuTagVisible; }
            set
            {
                if (value != _gpuTagVisible)
                {
                    _gpuTagVisible = value;
                    BeginInvoke(new Action(() => _gpuLabel.Visible = _gpuTagVisible));
                }
            }
        }

        public class OperationParam
        {
            public const float TrackBarScale = 100.0f;

            public TrackBar TrackBar;
            public TextBox ValueBox;
            public Label Label;
            public Button ResetButton;

            private bool _setValueRunning;

            public string Format;

            public bool Enabled
            {
                get { return TrackBar.Enabled; }
                set
                {
                    TrackBar.Enabled = value;
                    ValueBox.Enabled = value;
                    Label.Enabled = value;
                    ResetButton.Enabled = value;
                }
            }

            private float _min = float.NaN;
            private float _max = float.NaN;
            private float _trackBarMin = float.NaN;
            private float _trackBarMax = float.NaN;
            private float _paramValue = float.NaN;

            public void SetValue(float val, bool updateTrackBar, bool updateValueBox)
            {
                if (!_setValueRunning)
                {
                    try
                    {
                        _setValueRunning = true;
                        val = RealMath.EnsureRange(val, Min, Max);
                        if (val != _paramValue)
                        {
                            _paramValue = val;
                            Changed = true;
                            if (ValueChanged != null)
                                ValueChanged();
                        }
                        if (updateTrackBar)
                            TrackBar.Value = IntMath.EnsureRange(IntMath.Round(_paramValue * TrackBarScale), TrackBar.Minimum, TrackBar.Maximum);
                        if (updateValueBox)
                            ValueBox.Text = _paramValue.ToString(Format);
                    }
                    finally { _setValueRunning = false; }
                }
            }

            public event Action ValueChanged;

            public float Min
            {
                get { return _min; }
                set
                {
                    _min = value;
                    if (float.IsNaN(_trackBarMin))
                        TrackBarMin = value;
                }
            }

            public float Max
            {
                get { return _max; }
                set
                {
                    _max = value;
                    if (float.IsNaN(_trackBarMax))
                        TrackBarMax = value;
                }
            }

            public float TrackBarMin
            {
                get { return _trackBarMin; }
                set
                {
                    _trackBarMin = value;
                    TrackBar.Minimum = IntMath.Round(value * TrackBarScale);
                }
            }

            public float TrackBarMax
            {
                get { return _trackBarMax; }
                set
                {
                    _trackBarMax = value;
                    TrackBar.Maximum = IntMath.Round(value * TrackBarScale);
                }
            }

            public float TrackBarStep
            {
                get { return TrackBar.TickFrequency / TrackBarScale; }
                set
                {
                    TrackBar.TickFrequency = IntMath.Round(value * TrackBarScale);
                    TrackBar.LargeChange = TrackBar.TickFrequency;
                    TrackBar.SmallChange = Math.Max(1, TrackBar.LargeChange / 10);
                }
            }

            public float Value
            {
                get { return _paramValue; }
                set { SetValue(value, true, true); }
            }

            public int IntValue { get { return IntMath.Round(_paramValue); } }

            public bool Changed { get; private set; }

            public void UpdateDone()
            {
                Changed = false;
            }

            public void MarkAsChanged()
            {
                Changed = true;
            }

        }

        /// <summary>
        /// Definice a hodnoty parametru operace.
        /// </summary>
        public OperationParam[] Params;

        private Control[] _lastControl;

        private TabPage _tabPage0;
        protected Button _resetButton;
        protected TrackBar _trackBar0;
        protected TextBox _valueBox0;
        protected Label _label0;
        protected Button _resetValueButton0;

        private bool _created;

        private List<ComboBox> _comboBoxes;

        private List<float> _defaultValues;

        protected class PreviewPanel : Panel
        {
            private Bitmap _displayBitmap;

            private bool _updateDisplayBitmap;
            private bool _updating;

            private float _minZoom;
            private float _zoom = 1.0f;
            private Point _translation;
            private Point _mouseDownPos;

            public PlanarBitmap ChildBitmap;

            public PreviewPanel()
            {
                Cursor = Cursors.Hand;
            }
            public float Zoom
            {
                get { return _zoom; }
                set
                {
                    _zoom = RealMath.EnsureRange(value, _minZoom, 16.0f);
                    if (_displayBitmap != null)
                    {
                        _displayBitmap.Dispose();
                        _displayBitmap = null;
                    }
                }
            }

            public void InvalidateDisplayBitmap()
            {
                _updateDisplayBitmap = true;
                Invalidate();
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                if (_updating)
                {
                    Invalidate();
                    return;
                }
                _updating = true;
                try
                {
                    if (_updateDisplayBitmap || _displayBitmap == null)
                    {
                        if (_displayBitmap == null || _displayBitmap.Width != Width || _displayBitmap.Height != Height)
                        {
                            if (_displayBitmap != null)
                                _displayBitmap.Dispose();
                            _displayBitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                            using (var gb = Graphics.FromImage(_displayBitmap))
                                gb.Clear(BackColor);
                        }

                        if (ChildBitmap != null)
                        {
                            lock (ChildBitmap)
                                ChildBitmap.PaintToBitmap(_displayBitmap, new Point(IntMath.Round(_translation.X / Zoom), IntMath.Round(_translation.Y / Zoom)), Zoom);
                            _updateDisplayBitmap = false;
                        }
                    }
                    var h = e.Graphics.GetHdc();
                    Win32API.SetICMMode(h, Win32API.ICM_ON);
                    using (var g = Graphics.FromHdc(h))
                        g.DrawImage(_displayBitmap, 0, 0);
                    e.Graphics.ReleaseHdc(h);
                }
#if !DEBUG
                catch (Exception ex)
                {
                    BeginInvoke(new Action(() => MessageBox.Show(ex.ToString())));
                }
#endif
                finally
                {
                    _updating = false;
                }
            }
            protected override void OnResize(EventArgs eventargs)
            {
                InvalidateDisplayBitmap();
                base.OnResize(eventargs);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (e.Button == MouseButtons.Middle | (e.Button == MouseButtons.Left & Control.ModifierKeys.HasFlag(Keys.Control)))
                {
                    _translation.X = Math.Max(0, Math.Min(_translation.X + _mouseDownPos.X - e.Location.X, IntMath.Round(ChildBitmap.Width * Zoom - Width)));
                    _translation.Y = Math.Max(0, Math.Min(_translation.Y + _mouseDownPos.Y - e.Location.Y, IntMath.Round(ChildBitmap.Height * Zoom - Height)));
                    _mouseDownPos = e.Location;
                    InvalidateDisplayBitmap();
                }
            }

            public void ZoomAt(Point pt, float scale)
            {
                var x = IntMath.Round((pt.X + _translation.X) / Zoom);
                var y = IntMath.Round((pt.Y + _translation.Y) / Zoom);
                Zoom *= scale;
                _translation.X = Math.Max(0, Math.Min(IntMath.Round(x * Zoom - pt.X), IntMath.Round(ChildBitmap.Width * Zoom - Width)));
                _translation.Y = Math.Max(0, Math.Min(IntMath.Round(y * Zoom - pt.Y), IntMath.Round(ChildBitmap.Height * Zoom - Height)));
                InvalidateDisplayBitmap();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                ((Form)Parent).ActiveControl = null;
                if (e.Button == MouseButtons.Middle)
                {
                    _mouseDownPos = e.Location;
                    Cursor = Cursors.SizeAll;
                }
                else if (e.Button == MouseButtons.Left)
                {
                    if (Control.ModifierKeys.HasFlag(Keys.Control))
                    {
                        _mouseDownPos = e.Location;
                    }
                    else
                    {
                        ZoomAt(e.Location, 2.0f);
                    }
                }
                else if (e.Button == MouseButtons.Right)
                {
                    ZoomAt(e.Location, 1 / 2.0f);
                }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (e.Button == MouseButtons.Middle)
                    Cursor = Cursors.Hand;
            }

            public void HandleParentMouseWheel(Object s, MouseEventArgs e)
            {
                var pt = new Point(e.Location.X - Left, e.Location.Y - Top);
                if (pt.X >= 0 && pt.Y >= 0 && pt.X < Width && pt.Y < Height)
                {
                    ((Form)Parent).ActiveControl = null;
                    if (e.Delta > 0)
                        ZoomAt(pt, 2.0f);
                    else if (e.Delta < 0)
                        ZoomAt(pt, 1 / 2.0f);
                }
            }

            public void AutoZoom()
            {
                var zoom = Math.Min((float)Width / ChildBitmap.Width, (float)Height / ChildBitmap.Height);
                if (zoom < 1.0f)
                    _minZoom = 1.0f / IntMath.CeilToPowerOf2((int)(1.0f / zoom + 0.999f));
                else
                    _minZoom = 1.0f;
                Zoom = _minZoom;
                if (_minZoom < zoom * 0.95f)
                    ZoomAt(new Point(Width / 4, Height / 4), 2.0f);
                InvalidateDisplayBitmap();
            }
        }

        private PreviewPanel _previewPanel;

        private Task _hideProgressBarTask;

        private int TabPageBottom(int tabIndex)
        {
            if (_lastControl[tabIndex] == null)
            {
                return _label0.Top;
            }
            var c = _lastControl[tabIndex];
            var res = c.Bounds.Bottom + 8;
            if (c is TrackBar)
                res -= 18;
            return res;
        }

        public BitmapOperationTrackbarForm()
        {
            InitializeComponent();
            _gpuLabel.Parent = this;
            _gpuLabel.BringToFront();

            var paramTabs = this.ParamTabs();

            if (paramTabs != null && paramTabs.Length > 1)
            {
                _tabControl.Appearance = TabAppearance.Normal;
                _tabControl.Top = 4;
                _tabControl.TabPages[0].Text = paramTabs[0].Key;
                for (var i = 1; i < paramTabs.Length; i++)
                    _tabControl.TabPages.Add(paramTabs[i].Key);
            }

            _lastControl = new Control[paramTabs == null ? 1 : paramTabs.Length];

            Params = new OperationParam[ParamCount()];

            IEnumerable<int> idxes;
            if (paramTabs == null)
            {
                idxes = Enumerable.Range(0, Params.Length);
            }
            else
            {
                var idxs = new List<int>(Params.Length);
                for (int i = 0; i < paramTabs.Length; i++)
                    for (int j = 0; j < paramTabs[i].Value.Length; j++)
                        idxs.Add(paramTabs[i].Value[j]);
                for (int i = 0; i < Params.Length; i++)
                    if (!idxs.Contains(i))
                        idxs.Add(i);
                idxes = idxs;
            }

            var first = true;
            foreach (var i in idxes)
            {
                var tabIdx = paramTabs == null ? 0 : paramTabs.ToList().IndexOf(paramTabs.FirstOrDefault(t => t.Value.Contains(i)));
                var tab = tabIdx < 0 ? null : _tabControl.TabPages[tabIdx];

                Params[i] = new OperationParam();
                if (first)
                {
                    first = false;
                    Params[i].Label = _label0;
                    Params[i].TrackBar = _trackBar0;
                    Params[i].ValueBox = _valueBox0;
                    Params[i].ResetButton = _resetValueButton0;
                }
                else
                {
                    Params[i].Label = new Label();
                    Params[i].TrackBar = new TrackBar();
                    Params[i].ValueBox = new TextBox();
                    Params[i].ResetButton = new Button();
                }

                if (tab != null)
                {
                    Params[i].Label.Parent = tab;
                    Params[i].Label.Bounds = new Rectangle(_label0.Left, TabPageBottom(tabIdx), _label0.Width, _label0.Height);
                    Params[i].Label.AutoSize = true;
                    Params[i].Label.BringToFront();

                    Params[i].TrackBar.Parent = tab;
                    Params[i].TrackBar.Bounds = new Rectangle(_trackBar0.Left, TabPageBottom(tabIdx) + _trackBar0.Top - _label0.Top, _trackBar0.Width, _trackBar0.Height);
                    Params[i].TrackBar.Scroll += HandleTrackBarScroll;

                    Params[i].ValueBox.Parent = tab;
                    Params[i].ValueBox.Bounds = new Rectangle(_valueBox0.Left, TabPageBottom(tabIdx) + _valueBox0.Top - _label0.Top, _valueBox0.Width, _valueBox0.Height);
                    Params[i].ValueBox.TextChanged += HandleValueBoxTextChanged;

                    Params[i].ResetButton.Parent = tab;
                    Params[i].ResetButton.Bounds = new Rectangle(_resetValueButton0.Left, TabPageBottom(tabIdx) + _resetValueButton0.Top - _label0.Top, _resetValueButton0.Width, _resetValueButton0.Height);
                    Params[i].ResetButton.Font = _resetValueButton0.Font;
                    Params[i].ResetButton.Text = _resetValueButton0.Text;
                    Params[i].ResetButton.Click += HandleResetValueButtonClick;
                    new ToolTip().SetToolTip(Params[i].ResetButton, "Reset");

                    _lastControl[tabIdx] = Params[i].TrackBar;
                }
            }
            _created = true;
        }

        public ComboBox AddComboBox(string text, string tab = null)
        {
            var tabPage = _tabControl.TabPages.Cast<TabPage>().FirstOrDefault(t => t.Text == tab) ?? _tabPage0;
            var idx = _tabControl.TabPages.IndexOf(tabPage);
            if (_comboBoxes == null)
                _comboBoxes = new List<ComboBox>();
            var label = new Label();
            label.Parent = tabPage;
            label.Top = TabPageBottom(idx);
            label.Left = _label0.Left;
            label.AutoSize = true;
            label.Text = text;
            label.BringToFront();
            var c = new ComboBox();
            c.Parent = tabPage;
            c.Top = label.Top;
            c.Width = _valueBox0.Width * 3;
            c.Left = _valueBox0.Right - c.Width;
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.SelectedIndexChanged += StartUpdateTimer;
            c.BringToFront();
            c.Tag = label;
            _comboBoxes.Add(c);
            _lastControl[idx] = c;
            return c;
        }


        public void AddControl(Control control, string tab = null)
        {
            var tabPage = _tabControl.TabPages.Cast<TabPage>().FirstOrDefault(t => t.Text == tab) ?? _tabPage0;
            var idx = _tabControl.TabPages.IndexOf(tabPage);
            control.Parent = tabPage;
            control.Top = TabPageBottom(idx) + 8;
            control.BringToFront();
            _lastControl[idx] = control;
        }

        protected virtual int ParamCount()
        {
            var paramTabs = this.ParamTabs();
            if (paramTabs == null)
                return 1;
            return paramTabs.Sum(t => t.Value.Length);
        }

        protected virtual KeyValuePair<string, int[]>[] ParamTabs()
        {
            return null;
        }

        private void HandleTrackBarScroll(object sender, EventArgs e)
        {
                for(int i = 0; i < Params.Length; i++)
                    if (Params[i].TrackBar == sender)
                    {
                        Params[i].SetValue(Params[i].TrackBar.Value / OperationParam.TrackBarScale, false, true);
                        break;
                    }
                StartUpdateTimer();
        }

        private void HandleValueBoxTextChanged(object sender, EventArgs e)
        {
                for (int i = 0; i < Params.Length; i++)
                    if (Params[i].ValueBox == sender)
                    {
                        float val;
                        if (!float.TryParse(Params[i].ValueBox.Text, out val))
                            break;
                        Params[i].SetValue(val, true, false);
                        break;
                    }
                StartUpdateTimer();
        }

        private void HandleResetValueButtonClick(object sender, EventArgs e)
        {
            for (int i = 0; i < Params.Length; i++)
                if (Params[i].ResetButton == sender)
                {
                    if (_defaultValues != null)
                        Params[i].Value = _defaultValues[i];
                    return;
                }
        }

        protected string StoredValuesKey { get { return GetType().Name; } }

        protected List<float> PrevValues
        {
            get
            {
                List<float> res; _prevValues.TryGetValue(StoredValuesKey, out res);
                return res;
            }
        }

        public static string GetStoredValues()
        {
            var sb = new StringBuilder();
            foreach (var v in _prevValues)
            {
                sb.Append(v.Key);
                foreach (var x in v.Value)
                {
                    sb.Append(",");
                    sb.Append(x.ToString(CultureInfo.InvariantCulture));
                }
                sb.Append(";");
            }
            return sb.ToString();
        }

        public static void SetStoredValues(string values)
        {
            foreach (var v in values.Split(new[] { ';' }))
            {
                var p = v.Split(new[] { ',' });
                if (p.Length > 1)
                {
                    var key = p[0];
                    var l = new List<float>();
                    foreach (var x in p.Skip(1))
                    {
                        float f;
                        if (!float.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out f))
                            return;
                        l.Add(f);
                    }
                    _prevValues[key] = l;
                }
            }
        }

        private List<float> StoreParameters()
        {
            var res = new List<float>(Params.Length);
            for (var i = 0; i < Params.Length; i++)
                res.Add(Params[i].Value);
            if (_comboBoxes != null)
                for (var i = 0; i < _comboBoxes.Count; i++)
                    res.Add(_comboBoxes[i].SelectedIndex);
            OnStoreParameters(res);
            return res;
        }

        protected virtual void OnStoreParameters(List<float> values)
        {
        }

        protected virtual void SetParameters(List<float> values)
        {
            for (var i = 0; i < Params.Length; i++)
                if (i < values.Count)
                    Params[i].Value = values[i];
            if (_comboBoxes != null)
                for (var i = 0; i < _comboBoxes.Count; i++)
                    if (Params.Length + i < values.Count)
                    {
                        var idx = values[Params.Length + i].Round();
                        if (idx < _comboBoxes[i].Items.Count)
                            _comboBoxes[i].SelectedIndex = idx;
                    }
        }

        private static bool _firstShow = true;

        private void HandleBitmapOperationTrackbarFormShown(object sender, EventArgs e)
        {
            if (ImageChild != null)
            {
                _defaultValues = StoreParameters();
                List<float> prev;
                if (_prevValues.TryGetValue(StoredValuesKey, out prev))
                {
                    SetParameters(prev);
                }
            }
        }

        protected override void HandleOkButtonClick(object sender, EventArgs e)
        {
            base.HandleOkButtonClick(sender, e);
            _prevValues[StoredValuesKey] = StoreParameters();
        }

        protected virtual void HandleResetButtonClick(object sender, EventArgs e)
        {
            if (_defaultValues != null)
                SetParameters(_defaultValues);
        }
        private void HandleLayout(object sender, LayoutEventArgs e)
        {
            if (_created)
            {
                _tabControl.ClientSize = new Size(_tabControl.ClientSize.Width, _lastControl.Max(c => c.Bounds.Bottom) + _okButton.Height * 3 / 2);
                ClientSize = new Size(ClientSize.Width, _tabControl.Bounds.Bottom + _okButton.Height * 2);

                if (BitmapOperationForm._defaultLocation.X == int.MinValue)
                {
                    var screenBounds = Screen.PrimaryScreen.Bounds;
                    if (Owner != null)
                        screenBounds = Owner.Bounds;
                    else if (Application.OpenForms.Count > 0 && Application.OpenForms[0] != this)
                        screenBounds = Application.OpenForms[0].Bounds;
                    else
                        foreach (var s in Screen.AllScreens)
                            if (s.Bounds.IntersectsWith(Bounds))
                                screenBounds = s.Bounds;
                    BitmapOperationForm._defaultLocation.X = screenBounds.Left + (screenBounds.Width - Width) / 2;
                    BitmapOperationForm._defaultLocation.Y = screenBounds.Top + (screenBounds.Height - Height) / 2;
                    this.EnsureWindowOnScreen(BitmapOperationForm._defaultLocation);
                }
            }
        }

        protected override void UpdateDone()
        {
            if (_previewPanel != null)
                _previewPanel.InvalidateDisplayBitmap();
            base.UpdateDone();
            if (!_updateWhenThreadDone)
            {
                for (var i = 0; i < Params.Length; i++)
                    Params[i].UpdateDone();
            }
        }

        protected override void HandleOriginalButtonMouseDown(object sender, MouseEventArgs e)
        {
            base.HandleOriginalButtonMouseDown(sender, e);
            if (_previewPanel != null && e.Button == MouseButtons.Left && SrcBitmap != null)
                _previewPanel.InvalidateDisplayBitmap();
        }

        protected override void HandleOriginalButtonKeyDown(object sender, KeyEventArgs e)
        {
            base.HandleOriginalButtonKeyDown(sender, e);
            if (_previewPanel != null && e.KeyCode == Keys.Space && SrcBitmap != null)
                _previewPanel.InvalidateDisplayBitmap();
        }

        protected PreviewPanel Preview { get { return _previewPanel; } }

        public void ShowPreviewPanel()
        {
            MaximizeBox = true;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            AllowTransparency = false;
            _gpuLabel.SendToBack();

            _tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _resetButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _originalButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            var pb = new ProgressBar();
            pb.Left = _cancelButton.Right + 4;
            pb.Width = _resetButton.Left - pb.Left - 4;
            pb.Top = _cancelButton.Top + 2;
            pb.Height = 2;
            pb.Visible = false;
            pb.Parent = this;
            pb.Maximum = 100;
            pb.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            BitmapOperationForm.ProgressCallback += new Action<float>(progress =>
            {
                pb.Value = progress.Round();
                if (progress >= 100)
                {
                    if (_hideProgressBarTask == null)
                        _hideProgressBarTask = new TaskFactory().StartNew(() =>
                        {
                            System.Threading.Thread.Sleep(500);
                            BeginInvoke(new Action(() =>
                            {
                                _hideProgressBarTask = null;
                                if (!UpdateInProgress)
                                    pb.Visible = false;
                            }));
                        });
                }
                else if (!pb.Visible)
                    pb.Visible = true;
            });

            var prevWidth = Width;
            Width = Width + 800;
            StartPosition = FormStartPosition.Manual;

            _previewPanel = new PreviewPanel();
            _previewPanel.BackColor = BackColor;
            _previewPanel.Parent = this;

            _previewPanel.Bounds = new Rectangle(
                _tabControl.Right + _tabControl.Left, _tabControl.Left, 
                ClientSize.Width - (_tabControl.Right + _tabControl.Left) - _tabControl.Left, _okButton.Bottom - _tabControl.Left);
            _previewPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            FormBorderStyle = FormBorderStyle.Sizable;
            MouseWheel += _previewPanel.HandleParentMouseWheel;
            LayoutEventHandler firstLayoutHandler = null;
            firstLayoutHandler = (s, e) =>
            {
                Layout -= HandleLayout;
                Layout -= firstLayoutHandler;
                if (_firstShow)
                {
                    _firstShow = false;
                    Left += prevWidth / 2 - Width / 2;
                }
                MinimumSize = new Size(prevWidth + 100, Height);
                _previewPanel.ChildBitmap = ImageChild.ChildBitmap;
                _previewPanel.AutoZoom();
            };
            Layout += firstLayoutHandler;
        }
    }
}
