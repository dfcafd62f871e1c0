/*
 * Edits the per-tone hue, saturation and intensity adjustments of a ColorToneAdjustOperation on
 * colour images, through three sliders and through a hue/saturation disc drawn by the nested
 * ColorPanel. Sliders, panel and operation share one ToneAdjustments array. Slider ValueChanged
 * handlers write the active tone into that array, while panel drags write it directly and raise
 * AdjustmentsChanged to refresh the sliders. The ActiveTone properties of form and panel keep each
 * other in step. UpdateImage applies the operation to the preview bitmaps, and an optional dropper
 * polls the screen colour under the cursor and marks it on the disc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using IxriVia.ImageProcessing.Operations;
using static IxriVia.ImageProcessing.Operations.ColorToneAdjustOperation;
using IxriVia.Utilities;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Forms
{
    public class ColorToneAdjustOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
    {
        private readonly ColorToneAdjustOperation _op = new ColorToneAdjustOperation();
        /// <summary>
        /// Field initializers run in declaration order, so _hueParam, _saturationParam and
        /// _intensityParam take successive values. This happens before the base constructor runs.
        /// </summary>
        private readonly int _hueParam = FirstParamValue;
        private readonly int _saturationParam = NextParamValue;
        private readonly int _intensityParam = NextParamValue;

        /// <summary>
        /// -1 means no tone has been chosen yet, which makes Execute's ActiveTone = 0 differ from
        /// it and fill the sliders.
        /// </summary>
        private int _activeTone = -1;

        private ColorPanel _colorPanel;
        private Button _dropperBtn;
        private Timer _dropperTimer;
        private int _paramCount;
        /// <summary>
        /// A _paramCount of 0 means not read yet. The first call stores NextParamValue, read after
        /// the three index fields above, and later calls return the stored count, so NextParamValue
        /// is read only once.
        /// </summary>
        protected override int ParamCount()
        {
            return _paramCount == 0 ? (_paramCount = NextParamValue) : _paramCount;
        }

        private int ActiveTone
        {
            get { return _activeTone; }
            set
            {
                // The equality guard also ends the round trip: setting _colorPanel.ActiveTone
                // raises ActiveToneChanged, whose handler sets this property again with the same
                // value and so does nothing.
                if (value != _activeTone)
                {
                    // _activeTone is stored first because the ValueChanged handlers registered in
                    // Execute write into _op.ToneAdjustments[_activeTone], so the three Values set
                    // next belong to the new tone.
                    _activeTone = value;
                    Params[_hueParam].Value = _op.ToneAdjustments[_activeTone].AdjustHue;
                    Params[_saturationParam].Value = _op.ToneAdjustments[_activeTone].AdjustSaturation;
                    Params[_intensityParam].Value = _op.ToneAdjustments[_activeTone].AdjustIntensity;
                    float r, g, b;
                    // The hue label is tinted with the tone's base hue at saturation and intensity
                    // 0.5; each channel in 0..1 is scaled by 255 and truncated to a byte.
                    ColorTransformHSI2RGB(_op.ToneAdjustments[_activeTone].ToneHue, 0.5f, 0.5f, out r, out g, out b);
                    Params[_hueParam].Label.BackColor = Color.FromArgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
                    _colorPanel.ActiveTone = _activeTone;
                }
            }
        }

        /// <summary>
        /// Square control that paints a hue/saturation disc with one line per tone, from its base
        /// hue at half radius to its adjusted hue and saturation. It lets the user hover a tone,
        /// pick it and drag its adjusted end, and reports changes through its two events.
        /// </summary>
        protected class ColorPanel : Panel
        {
            /// <summary>
            /// Starts true so the first paint builds the disc, and OnResize sets it again; the disc
            /// is only ever rebuilt inside OnPaintBackground.
            /// </summary>
            bool _doUpdateColorBitmap = true;
            Bitmap _colorBitmap;
            Bitmap _backBuffer;
            /// <summary>
            /// Disc radius in pixels, (width − 1) / 2, set by UpdateColorBitmap and used by both
            /// coordinate conversions.
            /// </summary>
            float _center;            
            /// <summary>
            /// Index of the tone whose marker lies within 4 pixels of the pointer, or -1; found in
            /// OnMouseMove while no left button is held.
            /// </summary>
            int _highlightTone = -1;
            int _activeTone;
            /// <summary>
            /// Set by a left press over a highlighted tone; only then do left-button moves edit
            /// that tone.
            /// </summary>
            bool isToneHit = false;
            /// <summary>
            /// Assigned from the form to the operation's own array, so edits here change the
            /// operation directly; it must be set before the first paint.
            /// </summary>
            public ToneAdjustment[] ToneAdjustments;
            public int ActiveTone
            {
                get { return _activeTone; }
                set
                {
                    if (value != _activeTone)
                    {
                        _activeTone = value;
                        Invalidate();
                        ActiveToneChanged(_activeTone);
                    }
                }
            }

            /// <summary>
            /// X is hue and Y is saturation, both in 0..1, as filled by ColorTransformRGB2HSI; an
            /// all-zero value means no dropper marker is drawn.
            /// </summary>
            Vector3f _dropperColor;
            public Vector3f DropperColor
            {
                get { return _dropperColor; }
                set {
                    _dropperColor = value;
                    Invalidate();
                }
            }

            public event Action AdjustmentsChanged;
            public event Action<int> ActiveToneChanged;

            protected override void OnResize(EventArgs eventargs)
            {
                _doUpdateColorBitmap = true;
                Invalidate();
                base.OnResize(eventargs);
            }

            /// <summary>
            /// Hue h maps to angle h·2π − π and saturation to a fraction of _center. Example: with
            /// _center 50, h 0.5 and s 0.5 give angle 0 and radius 25, so the point (75, 50); h 0
            /// and h 1 both land on the left side.
            /// </summary>
            private PointF HS2XY(float h, float s)
            {
                var hh = h * Math.PI * 2 - Math.PI;
                var ss = s * _center;
                return new PointF((float)(_center + Math.Cos(hh) * ss), (float)(_center + Math.Sin(hh) * ss));
            }

            /// <summary>
            /// Undoes HS2XY: for (75, 50) with _center 50, p is (25, 0), so s is 0.5. Points
            /// farther than _center from the middle give s &gt; 1 and return false with h set to
            /// NaN.
            /// </summary>
            private bool XY2HS(int x, int y, out float h, out float s)
            {
                var p = new Vector2f(x - _center, y - _center);
                s = (float)(p.Length() / _center);
                if (s > 1)
                {
                    h = float.NaN;
                    return false;
                }
                h = (float)((p.Angle() + Math.PI) / (2 * Math.PI));
                return true;
            }

            /// <summary>
            /// Builds the square disc cache of Width × Width pixels, ignoring Height, and replaces
            /// the bitmap only when its size changed. Each pixel inside radius _center gets its hue
            /// from its angle and its saturation from its distance, at intensity 0.5.
            /// </summary>
            private unsafe void UpdateColorBitmap()
            {
                if (_colorBitmap == null || _colorBitmap.Width != Width || _colorBitmap.Height != Width)
                {
                    _colorBitmap = new Bitmap(Width, Width);
                }
                // Cleared first because only pixels inside the disc are written below, so the
                // corners keep BackColor.
                using (var g = Graphics.FromImage(_colorBitmap)) g.Clear(BackColor);
                var bitmapData = _colorBitmap.LockBits(new Rectangle(0, 0, _colorBitmap.Width, _colorBitmap.Height),
                                                       ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                try
                {
                    // For a 101-pixel-wide bitmap _center is 50, so pixels 0 and 100 of the middle
                    // row sit exactly on the rim.
                    _center = (bitmapData.Width - 1) / 2f;
                    // Rows run in parallel; each iteration writes only its own row, starting at
                    // Scan0 + y × Stride.
                    Parallel.For(0, bitmapData.Height, (y) =>
                    {
                        var ptr = (byte*)bitmapData.Scan0 + y * bitmapData.Stride;
                        for (int x = 0; x < bitmapData.Width; x++)
                        {
                            float h, s;
                            if (XY2HS(x, y, out h, out s))
                            {
                                // Format24bppRgb stores blue, green, red in that order, three
                                // bytes per pixel; adding 0.5 before the byte cast rounds to the
                                // nearest value.
                                float r, g, b;
                                ColorTransformHSI2RGB(h, s, 0.5f, out r, out g, out b);
                                *ptr = (byte)(b * 255 + 0.5);
                                ptr[1] = (byte)(g * 255 + 0.5);
                                ptr[2] = (byte)(r * 255 + 0.5);
                            }
                            ptr += 3;
                        }
                    });
                }
                finally
                {
                    _colorBitmap.UnlockBits(bitmapData);
                }
            }

            /// <summary>
            /// All painting happens here: the cached disc, the tone lines and the dropper marker
            /// are composed in _backBuffer and copied to the screen with one DrawImage.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                if (_doUpdateColorBitmap)
                {
                    _doUpdateColorBitmap = false;
                    UpdateColorBitmap();
                }

                // The back buffer is recreated only when the control size changes, and the old one
                // is disposed.
                if (_backBuffer == null || _backBuffer.Width != Width || _backBuffer.Height != Height)
                {
                    if (_backBuffer != null)
                        _backBuffer.Dispose();
                    _backBuffer = new Bitmap(Width, Height);
                    using (var g = Graphics.FromImage(_backBuffer)) g.Clear(BackColor);
                }

                using (var g = Graphics.FromImage(_backBuffer))
                {
                    g.DrawImage(_colorBitmap, 0, 0);
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    var pen = new Pen(Color.Black, 1.20f);
                    var selpen = new Pen(Color.Black, 1.70f);
                    for (int i = 0; i < ToneAdjustments.Length; i++)
                    {
                        var c0 = HS2XY(ToneAdjustments[i].ToneHue, 0.5f);
                        // The adjusted end uses hue ToneHue + AdjustHue and radius 0.5 ×
                        // AdjustSaturation, so an AdjustSaturation of 1 keeps the half radius and
                        // 2 reaches the rim. Hues outside 0..1 wrap because cosine and sine are
                        // periodic.
                        var c1 = HS2XY(ToneAdjustments[i].ToneHue + ToneAdjustments[i].AdjustHue, 0.5f * ToneAdjustments[i].AdjustSaturation);
                        // While any tone is hovered, that tone gets the thicker pen instead of the
                        // active tone.
                        var p = _highlightTone >= 0 ? i == _highlightTone : i == ActiveTone;
                        var pe = p ? selpen : pen;
                        g.DrawLine(pe, c0, c1);
                        g.DrawEllipse(pe, c0.X - 1, c0.Y - 1, 3, 3);
                        g.DrawEllipse(pe, c1.X - 1, c1.Y - 1, 3, 3);
                    }
                    if (DropperColor.X != 0 || DropperColor.Y != 0 || DropperColor.Z != 0)
                    {
                        var p = HS2XY(DropperColor.X, DropperColor.Y);
                        g.DrawEllipse(selpen, p.X - 1, p.Y - 1, 3, 3);
                    }
                    pen.Dispose();
                    selpen.Dispose();
                }
                e.Graphics.DrawImage(_backBuffer, 0, 0);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                // A left press picks the tone found by the last hover search; ActiveTone's setter
                // then raises ActiveToneChanged so the form's sliders follow.
                if (e.Button == MouseButtons.Left && _highlightTone >= 0)
                {
                    ActiveTone = _highlightTone;
                    isToneHit = true;
                }
                else
                    isToneHit = false;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (e.Button == MouseButtons.Left)
                {
                    float h, s;
                    if (isToneHit && XY2HS(e.X, e.Y, out h, out s))
                    {
                        // The pointer hue becomes an offset from the tone's base hue, wrapped into
                        // −0.5..0.5. For base 0.9 and pointer 0.1, 0.1 − 0.9 = −0.8, and adding 1
                        // gives 0.2.
                        h -= ToneAdjustments[ActiveTone].ToneHue;
                        if (h > 0.5f) h--;
                        else if (h < -0.5) h++;
                        ToneAdjustments[ActiveTone].AdjustHue = h;
                        // Doubled because base markers sit at half radius, so a pointer at radius
                        // 0.5 gives an AdjustSaturation of 1.
                        ToneAdjustments[ActiveTone].AdjustSaturation = s * 2;
                        Invalidate();
                        // Invoked without a null check, so the form must subscribe before any
                        // drag.
                        AdjustmentsChanged();
                    }
                }
                else
                {
                    int prevHighlight = _highlightTone;
                    // Squared distances are compared, so 16 means within 4 pixels. Both ends of
                    // each tone are tested, the nearest hit wins, and on ties the earlier tone
                    // stays.
                    float minDist = 16;
                    _highlightTone = -1;
                    for (int i = 0; i < ToneAdjustments.Length; i++)
                    {
                        var c0 = HS2XY(ToneAdjustments[i].ToneHue, 0.5f);
                        var c1 = HS2XY(ToneAdjustments[i].ToneHue + ToneAdjustments[i].AdjustHue, 0.5f * ToneAdjustments[i].AdjustSaturation);
                        var dist = RealMath.Sqr(c0.X - e.X) + RealMath.Sqr(c0.Y - e.Y);
                        if (dist < minDist)
                        {
                            minDist = dist;
                            _highlightTone = i;
                        }
                        dist = RealMath.Sqr(c1.X - e.X) + RealMath.Sqr(c1.Y - e.Y);
                        if (dist < minDist)
                        {
                            minDist = dist;
                            _highlightTone = i;
                        }
                    }
                    // Repaints only when the highlighted tone changes, not on every move.
                    if (_highlightTone != prevHighlight)
                    {
                        Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// Throws for single-plane images before any control is touched. It then sets up the three
        /// sliders, builds the disc panel and the dropper button, and returns true only when the
        /// dialog closes with OK.
        /// </summary>
        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            if (imageChild.ChildBitmap.PlaneCount == 1) throw new Exception("Only color images supported");
            Text = "Color tone adjustment";
            Params[_hueParam].Label.Text = "Hue:";
            // Clicking the hue label cycles the active tone and wraps from the last back to 0:
            // with 4 tones, 3 goes to 0.
            Params[_hueParam].Label.Click += (s, e) => {
                ActiveTone = (ActiveTone + 1) % _op.ToneAdjustments.Length;
            };
            Params[_hueParam].Label.Cursor = Cursors.Hand;
            // The −0.5..0.5 range matches the wrap used when dragging on the disc.
            Params[_hueParam].Min = -0.5f;
            Params[_hueParam].Max = 0.5f;
            Params[_hueParam].TrackBarStep = 0.05f;
            Params[_hueParam].Format = "0.00";
            // Each slider writes its value into the active tone of the shared array and repaints
            // the disc.
            Params[_hueParam].ValueChanged += () =>
            {
                _op.ToneAdjustments[_activeTone].AdjustHue = Params[_hueParam].Value;
                _colorPanel.Invalidate();
            };
            Params[_saturationParam].Label.Text = "Saturation:";
            Params[_saturationParam].Min = 0;
            Params[_saturationParam].Max = 10;
            Params[_saturationParam].TrackBarMax = 2;
            Params[_saturationParam].TrackBarStep = 0.2f;
            Params[_saturationParam].Format = "0.00";
            Params[_saturationParam].ValueChanged += () =>
            {
                _op.ToneAdjustments[_activeTone].AdjustSaturation = Params[_saturationParam].Value;
                _colorPanel.Invalidate();
            };
            Params[_intensityParam].Label.Text = "Intensity:";
            Params[_intensityParam].Min = 0;
            Params[_intensityParam].Max = 10;
            Params[_intensityParam].TrackBarMax = 2;
            Params[_intensityParam].TrackBarStep = 0.2f;
            Params[_intensityParam].Format = "0.00";
            Params[_intensityParam].ValueChanged += () =>
            {
                _op.ToneAdjustments[_activeTone].AdjustIntensity = Params[_intensityParam].Value;
                _colorPanel.Invalidate();
            };

            _colorPanel = new ColorPanel();
            // The panel is square and as wide as the hue trackbar, which matches
            // UpdateColorBitmap's Width × Width disc.
            _colorPanel.Width = Params[_hueParam].TrackBar.Width;
            _colorPanel.Height = _colorPanel.Width;
            _colorPanel.ToneAdjustments = _op.ToneAdjustments;
            // After a drag, the sliders are refreshed from the active tone, StartUpdateTimer is
            // called and any running dropper is stopped.
            _colorPanel.AdjustmentsChanged += () =>
            {
                Params[_hueParam].Value = _op.ToneAdjustments[_activeTone].AdjustHue;
                Params[_saturationParam].Value = _op.ToneAdjustments[_activeTone].AdjustSaturation;
                Params[_intensityParam].Value = _op.ToneAdjustments[_activeTone].AdjustIntensity;
                StartUpdateTimer();
                DisableDropper();
            };
            // Panel picks route back through the form's ActiveTone, so the slider values and the
            // hue label tint follow.
            _colorPanel.ActiveToneChanged += (a) =>
            {
                ActiveTone = a;
            };
            AddControl(_colorPanel);
            _dropperBtn = new Button();
            _dropperBtn.Text = "Dropper";
            // The button is placed in the panel's parent and aligned with the panel's top and the
            // hue value box, so this must come after AddControl.
            _dropperBtn.Parent = _colorPanel.Parent;
            _dropperBtn.Top = _colorPanel.Top;
            _dropperBtn.Left = Params[_hueParam].ValueBox.Left;
            _dropperBtn.Width = Params[_hueParam].ValueBox.Width;
            _dropperBtn.BringToFront();
            _dropperBtn.Click += HandleDropperBtnClick;

            ImageChild = imageChild;
            _updateTimer.Interval = 10;
            // Set after the panel exists, since the setter writes _colorPanel.ActiveTone; changing
            // from -1 to 0 fills the sliders and tints the hue label.
            ActiveTone = 0;
            // Closing the form stops and disposes any running dropper timer.
            FormClosed += HandleFormClosed;
            return ShowDialog() == DialogResult.OK;
        }

        private void HandleFormClosed(object sender, FormClosedEventArgs e)
        {
            DisableDropper();
        }

        /// <summary>
        /// After the base values, appends hue, saturation and intensity for each tone in order,
        /// then the active tone index; SetParameters reads them back in this layout.
        /// </summary>
        protected override void OnStoreParameters(List<float> values)
        {
            base.OnStoreParameters(values);
            for (int i = 0; i < _op.ToneAdjustments.Length; i++)
            {
                values.Add(_op.ToneAdjustments[i].AdjustHue);
                values.Add(_op.ToneAdjustments[i].AdjustSaturation);
                values.Add(_op.ToneAdjustments[i].AdjustIntensity);
            }
            values.Add(ActiveTone);
        }

        protected override void SetParameters(List<float> values)
        {
            base.SetParameters(values);
            // The tone values start right after the _intensityParam slot. For example, with
            // _intensityParam = 2 and 4 tones, at least 16 values are needed. Shorter lists leave the
            // tones unchanged.
            var i = _intensityParam + 1;
            if (values.Count >= i + _op.ToneAdjustments.Length * 3 + 1)
            {
                for (int j = 0; j < _op.ToneAdjustments.Length; j++)
                {
                    _op.ToneAdjustments[j].AdjustHue = values[i++];
                    _op.ToneAdjustments[j].AdjustSaturation = values[i++];
                    _op.ToneAdjustments[j].AdjustIntensity = values[i++];
                }
                // The active tone was stored as a float and is rounded back to an index.
                ActiveTone = IntMath.Round(values[i++]);
            }
        }

        /// <summary>
        /// The tone adjustments already sit in _op through the shared array, so only the source and
        /// destination bitmaps are set before Apply.
        /// </summary>
        protected override void UpdateImage()
        {
            base.UpdateImage();
            _op.SrcBitmap = SrcBitmap;
            _op.DstBitmap = DstBitmap;
            _op.Apply();
        }

        /// <summary>
        /// Toggles the dropper: the first click starts a timer that polls every 100 ms, and the
        /// second stops it and calls UpdatePreview.
        /// </summary>
        void HandleDropperBtnClick(object sender, EventArgs e)
        {
            if (_dropperTimer == null)
            {
                // Before polling starts, the base form's HandleOriginalButtonMouseDown gets a
                // synthesized left-button press at (0, 0).
                HandleOriginalButtonMouseDown(this, new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
                _dropperTimer = new Timer();
                _dropperTimer.Interval = 100;
                _dropperTimer.Tick += HandleTimerTick;
                _dropperTimer.Start();
            }
            else
            {
                DisableDropper();
                UpdatePreview();
            }
        }

        /// <summary>
        /// Does nothing when no dropper is running; otherwise it disposes the timer and clears
        /// DropperColor to zero, which hides the marker.
        /// </summary>
        void DisableDropper()
        {
            if (_dropperTimer != null)
            {
                _dropperTimer.Dispose();
                _dropperTimer = null;
                _colorPanel.DropperColor = new Vector3f();
            }
        }

        void HandleTimerTick(object sender, EventArgs e)
        {
            var pos = Cursor.Position;
            Color color;
            // Bounds is the form's rectangle in screen coordinates, like Cursor.Position, so
            // pointing inside the dialog hides the marker instead of sampling it.
            if (Bounds.Contains(pos.X, pos.Y))
                _colorPanel.DropperColor = new Vector3f(0, 0, 0);
            else
            {
                // Reads the single screen pixel under the cursor.
                using (var capture = ScreenCapture.Capture(-1, pos.X, pos.Y, 1, 1))
                    color = capture.GetPixel(0, 0);
                Vector3f hsi = default(Vector3f);
                // The channels, scaled to 0..1, are converted to HSI; X and Y, hue and saturation,
                // then place the marker on the disc.
                ColorTransformRGB2HSI(color.R / 255f, color.G / 255f,  color.B / 255f, ref hsi.X, ref hsi.Y, ref hsi.Z);
                _colorPanel.DropperColor = hsi;
            }
        }
    }
}
