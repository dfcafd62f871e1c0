/*
 * Shows a modal dialog that aligns a set of images to the bitmap of the given child window using a
 * RegistrationOperation. Execute builds the operation, keeps only images of matching size, fills
 * the controls from the static fields and blocks in ShowDialog. OkButton_Click, reached through
 * the OK button or Enter, maps the controls onto the operation and applies it. It then saves the
 * choices back to the static fields and passes each result to UpdateImageCallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IxriVia.ImageProcessing.Operations;

namespace IxriVia.ImageProcessing.Forms
{
    public class BitmapRegistrationGUI
        : Form
        , IBitmapOperationGUI
        , IBitmapOperationGUIOpenImagesCallback
        , IBitmapOperationGUIUpdateImageCallback
    {
        private RegistrationOperation _operation;

        public Func<IEnumerable<PlanarBitmap>> OpenImagesCallback { get; set; }
        public Action<PlanarBitmap> UpdateImageCallback { get; set; }
        /// <summary>
        /// Only used if it is set before Execute runs; progress is then scaled by 0.95, so a report
        /// of 1.0 arrives as 0.95.
        /// </summary>
        public Action<float> ProgressUpdateCallback = null;

        private IContainer components = null;
        private Button okButton;
        private Button cancelButton;
        private CheckBox AutoCropBox;
        protected Label allowedTransformationsLabel;
        protected ComboBox AllowedTransformationsBox;
        protected ComboBox DownsamplingLevelsBox;
        protected Label downsamplingLevelsLabel;
        protected ComboBox CompareMethodBox;
        protected Label compareMethodLabel;
        private Label GPULabel;

        /// <summary>
        /// Last settings, shared by every instance and saved only after Apply returns; index 4 is
        /// Perspective, and a false _autoCrop unticks the box that InitializeComponent ticks.
        /// </summary>
        private static int _allowedTransformations = 4;
        private static int _downsamplingLevels = 0;
        private static int _compareMethod = 0;
        private static bool _autoCrop = false;

        public BitmapRegistrationGUI()
        {
            InitializeComponent();
        }

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            _operation = new RegistrationOperation();
            _operation.FixedBitmap = imageChild.ChildBitmap;
            // Images whose width or height differs from the fixed bitmap are dropped without
            // notice; OpenImagesCallback is invoked without a null check.
            _operation.Bitmaps = OpenImagesCallback.Invoke()
                                                   .Where(bm => bm.Width == _operation.FixedBitmap.Width &&
                                                                bm.Height == _operation.FixedBitmap.Height)
                                                   .ToArray();
            if (ProgressUpdateCallback != null)
            {
                _operation.ProgressCallback = (p) => { ProgressUpdateCallback(p * 0.95f); };
            }
            AllowedTransformationsBox.SelectedIndex = _allowedTransformations;
            DownsamplingLevelsBox.SelectedIndex = _downsamplingLevels;
            // OkButton_Click casts the selected index straight to CompareMethods, which relies on
            // the enum values running 0, 1, 2… in the order GetNames returns them.
            foreach (string name in Enum.GetNames(typeof(RegistrationOperation.CompareMethods)))
            {
                CompareMethodBox.Items.Add(name);
            }
            CompareMethodBox.SelectedIndex = _compareMethod;
            AutoCropBox.Checked = _autoCrop;
            GPULabel.Visible = AMP.Status == AMPStatus.Enabled;
            return ShowDialog() == DialogResult.OK;
        }

        void OkButton_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // Indexes follow the combo's item order, and each choice includes Translation;
                // index 3, Scaling & rotation, gives Scaling | Rotation | Translation.
                switch (AllowedTransformationsBox.SelectedIndex)
                {
                case 0: _operation.AllowedTransformations = RegistrationOperation.Transformations.Translation; break;
                case 1: _operation.AllowedTransformations = RegistrationOperation.Transformations.Scaling | RegistrationOperation.Transformations.Translation; break;
                case 2: _operation.AllowedTransformations = RegistrationOperation.Transformations.Rotation | RegistrationOperation.Transformations.Translation; break;
                case 3: _operation.AllowedTransformations = RegistrationOperation.Transformations.Scaling | RegistrationOperation.Transformations.Rotation | RegistrationOperation.Transformations.Translation; break;
                case 4: _operation.AllowedTransformations = RegistrationOperation.Transformations.Scaling | RegistrationOperation.Transformations.Rotation | RegistrationOperation.Transformations.Translation | RegistrationOperation.Transformations.Perspective; break;
                default: throw new NotImplementedException();
                }
                _operation.DownsamplingLevels = DownsamplingLevelsBox.SelectedIndex;
                _operation.CompareMethod = (RegistrationOperation.CompareMethods)CompareMethodBox.SelectedIndex;
                _operation.AutoCrop = AutoCropBox.Checked;
                // If Apply throws, the static settings keep their old values, the dialog stays
                // open and finally still restores the cursor.
                _operation.Apply();
                _allowedTransformations = AllowedTransformationsBox.SelectedIndex;
                _downsamplingLevels = _operation.DownsamplingLevels;
                _compareMethod = CompareMethodBox.SelectedIndex;
                _autoCrop = _operation.AutoCrop;
                foreach (var bm in _operation.Bitmaps)
                {
                    UpdateImageCallback(bm);
                }
                // Assigning DialogResult closes the modal dialog; with AutoCrop off it closes as
                // Retry, so Execute returns false although UpdateImageCallback has already
                // received the images.
                DialogResult = _operation.AutoCrop ? DialogResult.OK : DialogResult.Retry;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
                
        /// <summary>
        /// cancelButton carries DialogResult.Cancel and closes the dialog by itself, while okButton
        /// has none and relies on OkButton_Click; AcceptButton and CancelButton bind Enter and
        /// Escape to them.
        /// </summary>
        private void InitializeComponent()
        {
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.AutoCropBox = new System.Windows.Forms.CheckBox();
            this.allowedTransformationsLabel = new System.Windows.Forms.Label();
            this.AllowedTransformationsBox = new System.Windows.Forms.ComboBox();
            this.DownsamplingLevelsBox = new System.Windows.Forms.ComboBox();
            this.downsamplingLevelsLabel = new System.Windows.Forms.Label();
            this.CompareMethodBox = new System.Windows.Forms.ComboBox();
            this.compareMethodLabel = new System.Windows.Forms.Label();
            this.GPULabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(126, 138);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 7;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.OkButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(207, 138);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 8;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // AutoCropBox
            // 
            this.AutoCropBox.AutoSize = true;
            this.AutoCropBox.Checked = true;
            this.AutoCropBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.AutoCropBox.Location = new System.Drawing.Point(14, 105);
            this.AutoCropBox.Name = "AutoCropBox";
            this.AutoCropBox.Size = new System.Drawing.Size(72, 17);
            this.AutoCropBox.TabIndex = 3;
            this.AutoCropBox.Text = "Auto crop";
            this.AutoCropBox.UseVisualStyleBackColor = true;
            // 
            // allowedTransformationsLabel
            // 
            this.allowedTransformationsLabel.AutoSize = true;
            this.allowedTransformationsLabel.Location = new System.Drawing.Point(12, 15);
            this.allowedTransformationsLabel.Name = "allowedTransformationsLabel";
            this.allowedTransformationsLabel.Size = new System.Drawing.Size(121, 13);
            this.allowedTransformationsLabel.TabIndex = 7;
            this.allowedTransformationsLabel.Text = "Allowed transformations:";
            // 
            // AllowedTransformationsBox
            // 
            this.AllowedTransformationsBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.AllowedTransformationsBox.FormattingEnabled = true;
            this.AllowedTransformationsBox.Items.AddRange(new object[] {
            "Translation",
            "Scaling",
            "Rotation",
            "Scaling & rotation",
            "Perspective"});
            this.AllowedTransformationsBox.Location = new System.Drawing.Point(170, 11);
            this.AllowedTransformationsBox.Name = "AllowedTransformationsBox";
            this.AllowedTransformationsBox.Size = new System.Drawing.Size(112, 21);
            this.AllowedTransformationsBox.TabIndex = 0;
            // 
            // DownsamplingLevelsBox
            // 
            this.DownsamplingLevelsBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DownsamplingLevelsBox.FormattingEnabled = true;
            this.DownsamplingLevelsBox.Items.AddRange(new object[] {
            "Full precision",
            "1/2",
            "1/4",
            "1/8"});
            this.DownsamplingLevelsBox.Location = new System.Drawing.Point(170, 41);
            this.DownsamplingLevelsBox.Name = "DownsamplingLevelsBox";
            this.DownsamplingLevelsBox.Size = new System.Drawing.Size(112, 21);
            this.DownsamplingLevelsBox.TabIndex = 1;
            // 
            // downsamplingLevelsLabel
            // 
            this.downsamplingLevelsLabel.AutoSize = true;
            this.downsamplingLevelsLabel.Location = new System.Drawing.Point(12, 45);
            this.downsamplingLevelsLabel.Name = "downsamplingLevelsLabel";
            this.downsamplingLevelsLabel.Size = new System.Drawing.Size(109, 13);
            this.downsamplingLevelsLabel.TabIndex = 10;
            this.downsamplingLevelsLabel.Text = "Downsampling levels:";
            // 
            // CompareMethodBox
            // 
            this.CompareMethodBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CompareMethodBox.FormattingEnabled = true;
            this.CompareMethodBox.Location = new System.Drawing.Point(170, 71);
            this.CompareMethodBox.Name = "CompareMethodBox";
            this.CompareMethodBox.Size = new System.Drawing.Size(112, 21);
            this.CompareMethodBox.TabIndex = 2;
            // 
            // compareMethodLabel
            // 
            this.compareMethodLabel.AutoSize = true;
            this.compareMethodLabel.Location = new System.Drawing.Point(12, 75);
            this.compareMethodLabel.Name = "compareMethodLabel";
            this.compareMethodLabel.Size = new System.Drawing.Size(90, 13);
            this.compareMethodLabel.TabIndex = 12;
            this.compareMethodLabel.Text = "Compare method:";
            // 
            // GPULabel
            // 
            this.GPULabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.GPULabel.AutoSize = true;
            this.GPULabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.GPULabel.Location = new System.Drawing.Point(13, 152);
            this.GPULabel.Name = "GPULabel";
            this.GPULabel.Size = new System.Drawing.Size(22, 9);
            this.GPULabel.TabIndex = 13;
            this.GPULabel.Text = "GPU";
            this.GPULabel.Visible = false;
            // 
            // BitmapRegistrationGUI
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(294, 173);
            this.Controls.Add(this.GPULabel);
            this.Controls.Add(this.CompareMethodBox);
            this.Controls.Add(this.compareMethodLabel);
            this.Controls.Add(this.DownsamplingLevelsBox);
            this.Controls.Add(this.downsamplingLevelsLabel);
            this.Controls.Add(this.AllowedTransformationsBox);
            this.Controls.Add(this.allowedTransformationsLabel);
            this.Controls.Add(this.AutoCropBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BitmapRegistrationGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Align images";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
