namespace IxriVia.ImageProcessing.Forms
{
    partial class BitmapOperationTrackbarForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._resetButton = new System.Windows.Forms.Button();
            this._tabControl = new System.Windows.Forms.TabControl();
            this._tabPage0 = new System.Windows.Forms.TabPage();
            this._resetValueButton0 = new System.Windows.Forms.Button();
            this._gpuLabel = new System.Windows.Forms.Label();
            this._trackBar0 = new System.Windows.Forms.TrackBar();
            this._valueBox0 = new System.Windows.Forms.TextBox();
            this._label0 = new System.Windows.Forms.Label();
            this._tabControl.SuspendLayout();
            this._tabPage0.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._trackBar0)).BeginInit();
            this.SuspendLayout();
            // 
            // _cancelButton
            // 
            this._cancelButton.Location = new System.Drawing.Point(93, 86);
            this._cancelButton.TabIndex = 1;
            // 
            // _originalButton
            // 
            this._originalButton.Location = new System.Drawing.Point(291, 86);
            this._originalButton.TabIndex = 3;
            // 
            // _okButton
            // 
            this._okButton.Location = new System.Drawing.Point(12, 86);
            this._okButton.TabIndex = 0;
            this._okButton.Click += new System.EventHandler(this.HandleOkButtonClick);
            // 
            // _resetButton
            // 
            this._resetButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._resetButton.Location = new System.Drawing.Point(210, 86);
            this._resetButton.Name = "_resetButton";
            this._resetButton.Size = new System.Drawing.Size(75, 23);
            this._resetButton.TabIndex = 2;
            this._resetButton.Text = "Reset";
            this._resetButton.UseVisualStyleBackColor = true;
            this._resetButton.Click += new System.EventHandler(this.HandleResetButtonClick);
            // 
            // _tabControl
            // 
            this._tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._tabControl.Appearance = System.Windows.Forms.TabAppearance.Buttons;
            this._tabControl.Controls.Add(this._tabPage0);
            this._tabControl.Location = new System.Drawing.Point(6, -20);
            this._tabControl.Name = "_tabControl";
            this._tabControl.SelectedIndex = 0;
            this._tabControl.Size = new System.Drawing.Size(368, 100);
            this._tabControl.TabIndex = 6;
            // 
            // _tabPage0
            // 
            this._tabPage0.Controls.Add(this._resetValueButton0);
            this._tabPage0.Controls.Add(this._gpuLabel);
            this._tabPage0.Controls.Add(this._trackBar0);
            this._tabPage0.Controls.Add(this._valueBox0);
            this._tabPage0.Controls.Add(this._label0);
            this._tabPage0.ForeColor = System.Drawing.SystemColors.ControlText;
            this._tabPage0.Location = new System.Drawing.Point(4, 25);
            this._tabPage0.Name = "_tabPage0";
            this._tabPage0.Padding = new System.Windows.Forms.Padding(3);
            this._tabPage0.Size = new System.Drawing.Size(360, 71);
            this._tabPage0.TabIndex = 0;
            this._tabPage0.Text = "tabPage1";
            // 
            // _resetValueButton0
            // 
            this._resetValueButton0.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._resetValueButton0.Font = new System.Drawing.Font("Symbol", 5.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(2)));
            this._resetValueButton0.Location = new System.Drawing.Point(342, 23);
            this._resetValueButton0.Name = "_resetValueButton0";
            this._resetValueButton0.Size = new System.Drawing.Size(12, 22);
            this._resetValueButton0.TabIndex = 9;
            this._resetValueButton0.Text = "¿";
            this._resetValueButton0.UseVisualStyleBackColor = true;
            this._resetValueButton0.Click += new System.EventHandler(this.HandleResetValueButtonClick);
            // 
            // _gpuLabel
            // 
            this._gpuLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._gpuLabel.AutoSize = true;
            this._gpuLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._gpuLabel.Location = new System.Drawing.Point(347, 4);
            this._gpuLabel.Name = "_gpuLabel";
            this._gpuLabel.Size = new System.Drawing.Size(22, 9);
            this._gpuLabel.TabIndex = 7;
            this._gpuLabel.Text = "GPU";
            this._gpuLabel.Visible = false;
            // 
            // _trackBar0
            // 
            this._trackBar0.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._trackBar0.BackColor = System.Drawing.SystemColors.Control;
            this._trackBar0.Location = new System.Drawing.Point(-2, 23);
            this._trackBar0.Name = "_trackBar0";
            this._trackBar0.Size = new System.Drawing.Size(279, 45);
            this._trackBar0.TabIndex = 7;
            this._trackBar0.ValueChanged += new System.EventHandler(this.HandleTrackBarScroll);
            // 
            // _valueBox0
            // 
            this._valueBox0.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._valueBox0.Location = new System.Drawing.Point(277, 24);
            this._valueBox0.Name = "_valueBox0";
            this._valueBox0.Size = new System.Drawing.Size(64, 20);
            this._valueBox0.TabIndex = 8;
            this._valueBox0.TextChanged += new System.EventHandler(this.HandleValueBoxTextChanged);
            // 
            // _label0
            // 
            this._label0.AutoSize = true;
            this._label0.Location = new System.Drawing.Point(0, 7);
            this._label0.Name = "_label0";
            this._label0.Size = new System.Drawing.Size(35, 13);
            this._label0.TabIndex = 6;
            this._label0.Text = "label0";
            // 
            // BitmapOperationTrackbarForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(378, 121);
            this.Controls.Add(this._resetButton);
            this.Controls.Add(this._tabControl);
            this.Name = "BitmapOperationTrackbarForm";
            this.Text = "BitmapOperationTrackbarForm";
            this.Shown += new System.EventHandler(this.HandleBitmapOperationTrackbarFormShown);
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.HandleLayout);
            this.Controls.SetChildIndex(this._tabControl, 0);
            this.Controls.SetChildIndex(this._cancelButton, 0);
            this.Controls.SetChildIndex(this._okButton, 0);
            this.Controls.SetChildIndex(this._originalButton, 0);
            this.Controls.SetChildIndex(this._resetButton, 0);
            this._tabControl.ResumeLayout(false);
            this._tabPage0.ResumeLayout(false);
            this._tabPage0.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._trackBar0)).EndInit();
            this.ResumeLayout(false);

        }

        protected System.Windows.Forms.TabControl _tabControl;
        private System.Windows.Forms.Label _gpuLabel;
    }
}
