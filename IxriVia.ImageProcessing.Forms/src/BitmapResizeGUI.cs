/*
 * Shows a modal dialog that resizes the bitmap of an image child using one of several resize
 * operations. Execute reads the bitmap, fills the pixel boxes from the percentage boxes, restores
 * the method and ratio lock last used in the process, and shows the form. Four TextChanged
 * handlers keep the pixel and percentage boxes in step, and the shared _updating flag stops the
 * boxes they write from recomputing in turn. The OK handler checks the input, builds the chosen
 * operation from the combo item's factory, applies it to the bitmap and saves the choices for the
 * next dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IxriVia.ImageProcessing.Operations;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Forms
{
    public class BitmapResizeGUI : Form, IBitmapOperationGUI
    {
        #region private fields
        /// <summary>
        /// Static, so every instance shares it; -1 means nothing saved yet, and Execute clamps it
        /// to the first entry. It is written only when a resize is actually applied.
        /// </summary>
        protected static int _methodIndex = -1;
        /// <summary>
        /// Static and shared like _methodIndex; it is saved only when a resize is applied.
        /// </summary>
        protected static bool _lockRatio = true;
        /// <summary>
        /// Set by Execute and handed to the operation as its destination. Only the width percentage
        /// handler checks it for null, so SetScale can run before Execute.
        /// </summary>
        private PlanarBitmap _bitmap;
        /// <summary>
        /// True while code is writing box texts, so the TextChanged handlers fired by those writes
        /// return at once instead of recomputing and overwriting each other.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Not assigned in this class. The XBR, HQX and stretch-selection factories read it only
        /// when OK runs, so a value set before then is used.
        /// </summary>
        protected BitmapPlane _selectionMask;
        #endregion

        #region constructor
        /// <summary>
        /// The order of Add calls fixes the index saved in _methodIndex. Each item pairs a label, a
        /// type used by the selection handler and a factory that runs only at OK, so each factory
        /// reads the box texts and fields as they are at that moment.
        /// </summary>
        public BitmapResizeGUI()
        {
            this.InitializeComponent();
            // float.Parse runs only at OK, after the handler has checked this box, because the box
            // is enabled only for this type.
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Warp sharpen",
                OperationType = typeof(ResizeWarpSharpOperation),
                GetOperation = () => new ResizeWarpSharpOperation { EdgeSharpening = float.Parse(this._edgeSharpenBox.Text) }
            });
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Bilinear",
                OperationType = typeof(ResizeBilinearOperation),
                GetOperation = () => new ResizeBilinearOperation()
            });
            // The two Wiener entries share one OperationType and differ only in M, so type checks
            // cannot tell them apart.
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Wiener 4",
                OperationType = typeof(ResizeWienerOperation),
                GetOperation = () => new ResizeWienerOperation { M = 4 }
            });
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Wiener 6",
                OperationType = typeof(ResizeWienerOperation),
                GetOperation = () => new ResizeWienerOperation { M = 6 }
            });
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Duplication",
                OperationType = typeof(ResizeDuplicationOperation),
                GetOperation = () => new ResizeDuplicationOperation()
            });
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Mirror",
                OperationType = typeof(ResizeDuplicationMirrorOperation),
                GetOperation = () => new ResizeDuplicationMirrorOperation()
            });
            // The three Lanczos-type entries differ only in filter function and window width; Sinc
            // uses the widest window, 8.
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Lanczos 2",
                OperationType = typeof(ResizeLanczosOperation),
                GetOperation = () => new ResizeLanczosOperation { FilterFunc = ResizeLanczosOperation.Lanczos2, FilterWindow = 2f }
            });
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Lanczos 3",
                OperationType = typeof(ResizeLanczosOperation),
                GetOperation = () => new ResizeLanczosOperation { FilterFunc = ResizeLanczosOperation.Lanczos3, FilterWindow = 3f }
            });
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Sinc",
                OperationType = typeof(ResizeLanczosOperation),
                GetOperation = () => new ResizeLanczosOperation { FilterFunc = ResizeLanczosOperation.Sinc, FilterWindow = 8f }
            });
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Waifu2x",
                OperationType = typeof(Waifu2xResizeWrapperOperation),
                GetOperation = () => new Waifu2xResizeWrapperOperation()
            });
            // XBR and HQX both pass the selection mask as the source alpha plane.
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "XBR",
                OperationType = typeof(XBRResizeWrapperOperation),
                GetOperation = () => new XBRResizeWrapperOperation { Algorithm = XBRResizeWrapperOperation.ScaleAlgorithm.XBR, SrcAlphaPlane = _selectionMask }
            });
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "HQX",
                OperationType = typeof(XBRResizeWrapperOperation),
                GetOperation = () => new XBRResizeWrapperOperation { Algorithm = XBRResizeWrapperOperation.ScaleAlgorithm.HQX, SrcAlphaPlane = _selectionMask }
            });
            // Choosing this entry unchecks the ratio lock in the selection handler.
            this._methodBox.Items.Add(new ResizeOperationItem
            {
                Text = "Stretch selection",
                OperationType = typeof(StretchSelectionOperation),
                GetOperation = () => new StretchSelectionOperation
                {
                    Selection = this._selectionMask
                }
            });
        }
        #endregion

        #region public methods
        /// <summary>
        /// Width and height are written with _updating set, so their handlers do not run. Example:
        /// a 640x480 bitmap with 50 in the width percentage box gives 640*50/100 = 320 and
        /// 480*50/100 = 240; integer division truncates, so a width of 641 also gives 320.
        /// </summary>
        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            this._bitmap = imageChild.ChildBitmap;
            // Fills the {0} placeholder with width divided by height, for example 640/480 gives
            // about 1.333.
            this._lockRatioBox.Text = string.Format(this._lockRatioBox.Text, (float)this._bitmap.Width / (float)this._bitmap.Height);
            this._updating = true;
            this._widthPixelsBox.Text = (this._bitmap.Width * int.Parse(this._widthPctBox.Text) / 100).ToString();
            this._heightPixelsBox.Text = (this._bitmap.Height * int.Parse(this._heightPctBox.Text) / 100).ToString();
            this._edgeSharpenBox.Text = 0.4f.ToString();
            // Setting SelectedIndex runs the method handler, which may uncheck the lock. The next
            // line then applies the saved lock state, so the saved value wins.
            this._methodBox.SelectedIndex = Math.Max(0, _methodIndex);
            this._lockRatioBox.Checked = _lockRatio;
            this._updating = false;
            // True only when OK applied a resize; an unchanged size or Cancel gives false.
            return this.ShowDialog() == DialogResult.OK;
        }
        #endregion

        #region protected methods
        /// <summary>
        /// Goes through the width percentage handler, which copies the value to height when the
        /// lock is on and fills the pixel boxes once a bitmap is set.
        /// </summary>
        protected void SetScale(int scale)
        {
            this._widthPctBox.Text = scale.ToString();
        }
        #endregion

        #region private and protected methods
        /// <summary>
        /// Example: on a 640x480 bitmap, typing 320 sets the width percentage to "50.0"; with the
        /// lock on, the height percentage becomes "50.0" and the height round(320/640*480) = 240.
        /// Max keeps sizes at 1 or more. Invalid or non-positive input only turns the box red and
        /// leaves the other boxes unchanged.
        /// </summary>
        private void HandleWidthPixelsBoxTextChanged(object sender, EventArgs e)
        {
            if (this._updating) return;
            try
            {
                this._updating = true;
                TextBox textBox = (TextBox)sender;
                int widthPixels;
                if (int.TryParse(textBox.Text, out widthPixels) && widthPixels > 0)
                {
                    textBox.ForeColor = Color.Black;
                    // The percentage is formatted with one decimal place, so it is rounded for
                    // display only.
                    this._widthPctBox.Text = string.Format("{0:F1}", 100f * (float)widthPixels / (float)this._bitmap.Width);
                    if (this._lockRatioBox.Checked)
                    {
                        this._heightPctBox.Text = this._widthPctBox.Text;
                        this._heightPixelsBox.Text = Math.Max(1, IntMath.Round((float)widthPixels / (float)this._bitmap.Width * this._bitmap.Height)).ToString();
                    }
                }
                else
                {
                    textBox.ForeColor = Color.Red;
                }
            }
            finally
            {
                this._updating = false;
            }
        }
        /// <summary>
        /// Mirrors the width handler: on 640x480, typing 240 gives "50.0" for both percentages and
        /// 320 for the width when locked.
        /// </summary>
        private void HandleHeightPixelsBoxTextChanged(object sender, EventArgs e)
        {
            if (this._updating) return;
            try
            {
                this._updating = true;
                TextBox textBox = (TextBox)sender;
                int heightPixels;
                if (int.TryParse(textBox.Text, out heightPixels) && heightPixels > 0)
                {
                    textBox.ForeColor = Color.Black;
                    this._heightPctBox.Text = string.Format("{0:F1}", 100f * (float)heightPixels / (float)this._bitmap.Height);
                    if (this._lockRatioBox.Checked)
                    {
                        this._widthPctBox.Text = this._heightPctBox.Text;
                        this._widthPixelsBox.Text = Math.Max(1, IntMath.Round((float)heightPixels / (float)this._bitmap.Height * this._bitmap.Width)).ToString();
                    }
                }
                else
                {
                    textBox.ForeColor = Color.Red;
                }
            }
            finally
            {
                this._updating = false;
            }
        }
        /// <summary>
        /// Example: 25 on a 640x480 bitmap gives 160 and, when locked, 120. The null checks let
        /// this run from SetScale before Execute has set a bitmap.
        /// </summary>
        private void HandleWidthPctBoxTextChanged(object sender, EventArgs e)
        {
            if (this._updating) return;
            try
            {
                this._updating = true;
                TextBox textBox = (TextBox)sender;
                double widthPct;
                if (double.TryParse(textBox.Text, out widthPct) && widthPct > 0d)
                {
                    textBox.ForeColor = Color.Black;
                    if (this._bitmap != null)
                    {
                        this._widthPixelsBox.Text = Math.Max(1, IntMath.Round((widthPct / 100) * this._bitmap.Width)).ToString();
                    }
                    if (this._lockRatioBox.Checked)
                    {
                        // Copies the text rather than the parsed number, so both percentage boxes
                        // show the same string.
                        this._heightPctBox.Text = this._widthPctBox.Text;
                        if (this._bitmap != null)
                        {
                            this._heightPixelsBox.Text = Math.Max(1, IntMath.Round((widthPct / 100) * this._bitmap.Height)).ToString();
                        }
                    }
                }
                else
                {
                    textBox.ForeColor = Color.Red;
                }
            }
            finally
            {
                this._updating = false;
            }
        }
        /// <summary>
        /// Unlike the width percentage handler, this one needs _bitmap to be set.
        /// </summary>
        private void HandleHeightPctBoxTextChanged(object sender, EventArgs e)
        {
            if (this._updating) return;
            try
            {
                this._updating = true;
                TextBox textBox = (TextBox)sender;
                double heightPct;
                if (double.TryParse(textBox.Text, out heightPct) && heightPct > 0d)
                {
                    textBox.ForeColor = Color.Black;
                    this._heightPixelsBox.Text = Math.Max(1, IntMath.Round((heightPct / 100) * this._bitmap.Height)).ToString();
                    if (this._lockRatioBox.Checked)
                    {
                        this._widthPctBox.Text = this._heightPctBox.Text;
                        this._widthPixelsBox.Text = Math.Max(1, IntMath.Round((heightPct / 100) * this._bitmap.Width)).ToString();
                    }
                }
                else
                {
                    textBox.ForeColor = Color.Red;
                }
            }
            finally
            {
                this._updating = false;
            }
        }
        /// <summary>
        /// Only colors the box; the value is parsed again when OK is pressed.
        /// </summary>
        private void HandleFloatBoxTextChanged(object sender, EventArgs e)
        {
            if (this._updating) return;
            TextBox textBox = (TextBox)sender;
            float f;
            if (float.TryParse(textBox.Text, out f))
            {
                textBox.ForeColor = Color.Black;
            }
            else
            {
                textBox.ForeColor = Color.Red;
            }
        }
        /// <summary>
        /// No handler is wired to the lock box itself, so toggling it does not resync the size
        /// boxes; only the next edit does.
        /// </summary>
        private void HandleMethodBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            Type type = ((ResizeOperationItem)this._methodBox.SelectedItem).OperationType;
            // Edge sharpening is enabled only for warp sharpen, which also decides whether OK
            // checks this box.
            this._edgeSharpenBox.Enabled = type == typeof(ResizeWarpSharpOperation);
            if (type == typeof(StretchSelectionOperation))
            {
                // Choosing another method later does not check the lock again.
                this._lockRatioBox.Checked = false;
            }
        }
        /// <summary>
        /// The OK button has no DialogResult of its own, so returning without setting one keeps the
        /// dialog open.
        /// </summary>
        private void HandleOkButtonClick(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                int w, h;
                float edgeSharpening;
                // A box shown red (not a number, or a size below 1) keeps the dialog open.
                if (!int.TryParse(this._widthPixelsBox.Text, out w) || w <= 0 || !int.TryParse(this._heightPixelsBox.Text, out h) || h <= 0
                    || (this._edgeSharpenBox.Enabled && !float.TryParse(this._edgeSharpenBox.Text, out edgeSharpening)))
                {
                    return;
                }
                // An unchanged size applies nothing and returns Cancel, so Execute reports false
                // and the saved choices stay as they were.
                if (w != this._bitmap.Width || h != this._bitmap.Height)
                {
                    _lockRatio = this._lockRatioBox.Checked;
                    _methodIndex = this._methodBox.SelectedIndex;
                    // Each call to GetOperation builds a new operation with the current box values
                    // and selection mask.
                    AbstractResizeOperation operation = ((ResizeOperationItem)this._methodBox.SelectedItem).GetOperation();
                    // The same bitmap obtained in Execute is passed as the destination.
                    operation.DstBitmap = this._bitmap;
                    operation.NewWidth = w;
                    operation.NewHeight = h;
                    operation.Apply();
                    this.DialogResult = DialogResult.OK;
                }
                else
                {
                    this.DialogResult = DialogResult.Cancel;
                }
            }
            finally
            {
                // Runs on the early return as well, and when Apply throws, in which case
                // DialogResult is left unset.
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion

        #region form designer code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Controls added to the form are disposed by the base call.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._okButton = new System.Windows.Forms.Button();
            this._cancelButton = new System.Windows.Forms.Button();
            this._widthLabel = new System.Windows.Forms.Label();
            this._widthPixelsBox = new System.Windows.Forms.TextBox();
            this._heightPctLabel = new System.Windows.Forms.Label();
            this._widthPctBox = new System.Windows.Forms.TextBox();
            this._widthPixelsLabel = new System.Windows.Forms.Label();
            this._heightLabel = new System.Windows.Forms.Label();
            this._heightPixelsBox = new System.Windows.Forms.TextBox();
            this._heightPixelsLabel = new System.Windows.Forms.Label();
            this._heightPctBox = new System.Windows.Forms.TextBox();
            this._lockRatioBox = new System.Windows.Forms.CheckBox();
            this._widthPctLabel = new System.Windows.Forms.Label();
            this._methodLabel = new System.Windows.Forms.Label();
            this._methodBox = new System.Windows.Forms.ComboBox();
            this._edgeSharpenBox = new System.Windows.Forms.TextBox();
            this._edgeSharpenLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // _okButton
            // 
            this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._okButton.Location = new System.Drawing.Point(91, 159);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(75, 23);
            this._okButton.TabIndex = 7;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Click += new System.EventHandler(this.HandleOkButtonClick);
            // 
            // _cancelButton
            // 
            this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(172, 159);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(75, 23);
            this._cancelButton.TabIndex = 8;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            // 
            // _widthLabel
            // 
            this._widthLabel.AutoSize = true;
            this._widthLabel.Location = new System.Drawing.Point(12, 18);
            this._widthLabel.Name = "_widthLabel";
            this._widthLabel.Size = new System.Drawing.Size(38, 13);
            this._widthLabel.TabIndex = 2;
            this._widthLabel.Text = "Width:";
            // 
            // _widthPixelsBox
            // 
            this._widthPixelsBox.Location = new System.Drawing.Point(73, 15);
            this._widthPixelsBox.Name = "_widthPixelsBox";
            this._widthPixelsBox.Size = new System.Drawing.Size(53, 20);
            this._widthPixelsBox.TabIndex = 0;
            this._widthPixelsBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this._widthPixelsBox.TextChanged += new System.EventHandler(this.HandleWidthPixelsBoxTextChanged);
            // 
            // _heightPctLabel
            // 
            this._heightPctLabel.AutoSize = true;
            this._heightPctLabel.Location = new System.Drawing.Point(232, 44);
            this._heightPctLabel.Name = "_heightPctLabel";
            this._heightPctLabel.Size = new System.Drawing.Size(15, 13);
            this._heightPctLabel.TabIndex = 2;
            this._heightPctLabel.Text = "%";
            // 
            // _widthPctBox
            // 
            this._widthPctBox.Location = new System.Drawing.Point(184, 15);
            this._widthPctBox.Name = "_widthPctBox";
            this._widthPctBox.Size = new System.Drawing.Size(42, 20);
            this._widthPctBox.TabIndex = 1;
            this._widthPctBox.Text = "100";
            this._widthPctBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this._widthPctBox.TextChanged += new System.EventHandler(this.HandleWidthPctBoxTextChanged);
            // 
            // _widthPixelsLabel
            // 
            this._widthPixelsLabel.AutoSize = true;
            this._widthPixelsLabel.Location = new System.Drawing.Point(132, 18);
            this._widthPixelsLabel.Name = "_widthPixelsLabel";
            this._widthPixelsLabel.Size = new System.Drawing.Size(33, 13);
            this._widthPixelsLabel.TabIndex = 2;
            this._widthPixelsLabel.Text = "pixels";
            // 
            // _heightLabel
            // 
            this._heightLabel.AutoSize = true;
            this._heightLabel.Location = new System.Drawing.Point(12, 44);
            this._heightLabel.Name = "_heightLabel";
            this._heightLabel.Size = new System.Drawing.Size(41, 13);
            this._heightLabel.TabIndex = 2;
            this._heightLabel.Text = "Height:";
            // 
            // _heightPixelsBox
            // 
            this._heightPixelsBox.Location = new System.Drawing.Point(73, 41);
            this._heightPixelsBox.Name = "_heightPixelsBox";
            this._heightPixelsBox.Size = new System.Drawing.Size(53, 20);
            this._heightPixelsBox.TabIndex = 2;
            this._heightPixelsBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this._heightPixelsBox.TextChanged += new System.EventHandler(this.HandleHeightPixelsBoxTextChanged);
            // 
            // _heightPixelsLabel
            // 
            this._heightPixelsLabel.AutoSize = true;
            this._heightPixelsLabel.Location = new System.Drawing.Point(132, 44);
            this._heightPixelsLabel.Name = "_heightPixelsLabel";
            this._heightPixelsLabel.Size = new System.Drawing.Size(33, 13);
            this._heightPixelsLabel.TabIndex = 2;
            this._heightPixelsLabel.Text = "pixels";
            // 
            // _heightPctBox
            // 
            this._heightPctBox.Location = new System.Drawing.Point(184, 41);
            this._heightPctBox.Name = "_heightPctBox";
            this._heightPctBox.Size = new System.Drawing.Size(42, 20);
            this._heightPctBox.TabIndex = 3;
            this._heightPctBox.Text = "100";
            this._heightPctBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this._heightPctBox.TextChanged += new System.EventHandler(this.HandleHeightPctBoxTextChanged);
            // 
            // _lockRatioBox
            // 
            this._lockRatioBox.AutoSize = true;
            this._lockRatioBox.Checked = true;
            this._lockRatioBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this._lockRatioBox.Location = new System.Drawing.Point(12, 67);
            this._lockRatioBox.Name = "_lockRatioBox";
            this._lockRatioBox.Size = new System.Drawing.Size(161, 17);
            this._lockRatioBox.TabIndex = 4;
            this._lockRatioBox.Text = "Lock width/height ratio r={0}";
            this._lockRatioBox.UseVisualStyleBackColor = true;
            // 
            // _widthPctLabel
            // 
            this._widthPctLabel.AutoSize = true;
            this._widthPctLabel.Location = new System.Drawing.Point(232, 18);
            this._widthPctLabel.Name = "_widthPctLabel";
            this._widthPctLabel.Size = new System.Drawing.Size(15, 13);
            this._widthPctLabel.TabIndex = 2;
            this._widthPctLabel.Text = "%";
            // 
            // _methodLabel
            // 
            this._methodLabel.AutoSize = true;
            this._methodLabel.Location = new System.Drawing.Point(12, 98);
            this._methodLabel.Name = "_methodLabel";
            this._methodLabel.Size = new System.Drawing.Size(46, 13);
            this._methodLabel.TabIndex = 7;
            this._methodLabel.Text = "Method:";
            // 
            // _methodBox
            // 
            this._methodBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._methodBox.FormattingEnabled = true;
            this._methodBox.Location = new System.Drawing.Point(73, 95);
            this._methodBox.Name = "_methodBox";
            this._methodBox.Size = new System.Drawing.Size(174, 21);
            this._methodBox.TabIndex = 5;
            this._methodBox.SelectedIndexChanged += new System.EventHandler(this.HandleMethodBoxSelectedIndexChanged);
            // 
            // _edgeSharpenBox
            // 
            this._edgeSharpenBox.Location = new System.Drawing.Point(184, 126);
            this._edgeSharpenBox.Name = "_edgeSharpenBox";
            this._edgeSharpenBox.Size = new System.Drawing.Size(42, 20);
            this._edgeSharpenBox.TabIndex = 6;
            this._edgeSharpenBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this._edgeSharpenBox.TextChanged += new System.EventHandler(this.HandleFloatBoxTextChanged);
            // 
            // _edgeSharpenLabel
            // 
            this._edgeSharpenLabel.AutoSize = true;
            this._edgeSharpenLabel.Location = new System.Drawing.Point(12, 129);
            this._edgeSharpenLabel.Name = "_edgeSharpenLabel";
            this._edgeSharpenLabel.Size = new System.Drawing.Size(90, 13);
            this._edgeSharpenLabel.TabIndex = 9;
            this._edgeSharpenLabel.Text = "Edge sharpening:";
            // 
            // BitmapResizeGUI
            // 
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(259, 194);
            this.Controls.Add(this._edgeSharpenBox);
            this.Controls.Add(this._edgeSharpenLabel);
            this.Controls.Add(this._methodBox);
            this.Controls.Add(this._methodLabel);
            this.Controls.Add(this._lockRatioBox);
            this.Controls.Add(this._heightPctBox);
            this.Controls.Add(this._widthPctBox);
            this.Controls.Add(this._heightPixelsLabel);
            this.Controls.Add(this._widthPixelsLabel);
            this.Controls.Add(this._widthPctLabel);
            this.Controls.Add(this._heightPctLabel);
            this.Controls.Add(this._heightPixelsBox);
            this.Controls.Add(this._heightLabel);
            this.Controls.Add(this._widthPixelsBox);
            this.Controls.Add(this._widthLabel);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this._okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BitmapResizeGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Resize";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// One entry in the method combo box. The combo box shows the result of ToString, so Text
        /// is the visible label.
        /// </summary>
        protected class ResizeOperationItem
        {
            #region public fields
            public string Text;
            public Type OperationType;
            /// <summary>
            /// A factory rather than an instance, so each OK gets a new operation configured from
            /// the current state.
            /// </summary>
            public Func<AbstractResizeOperation> GetOperation;
            #endregion

            #region public methods
            public override string ToString()
            {
                return Text;
            }
            #endregion
        }


        /// <summary>
        /// Checked for null in Dispose before it is released.
        /// </summary>
        private IContainer components;

        private Button _okButton;
        private Button _cancelButton;
        private Label _widthLabel;
        private TextBox _widthPixelsBox;
        private Label _heightPctLabel;
        private TextBox _widthPctBox;
        private Label _widthPixelsLabel;
        private Label _heightLabel;
        private TextBox _heightPixelsBox;
        private Label _heightPixelsLabel;
        private TextBox _heightPctBox;
        private Label _widthPctLabel;
        /// <summary>
        /// Protected so derived dialogs can reach the method list, edge sharpening and lock
        /// controls.
        /// </summary>
        protected Label _methodLabel;
        protected ComboBox _methodBox;
        protected TextBox _edgeSharpenBox;
        protected Label _edgeSharpenLabel;
        protected CheckBox _lockRatioBox;
    }
}
