/*
 * Dialog that resizes the selected image along one axis by dragging splitters at the right and
 * bottom edges of a scaled preview. Execute takes the image's size as the initial target and shows
 * the form. HandleResize picks a display scale of 1/n and lays out the panels so the picture box
 * shows the target size at that scale. Splitter moves convert the new edge into pixel dimensions,
 * update the label and restart the update timer; UpdateImage then runs the stretch at full
 * resolution, and UpdateDone repaints the preview on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using IxriVia.ImageProcessing.Operations;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Forms
{
	public class StretchSelectionOperationGUI : BitmapOperationForm, IBitmapOperationGUI
	{
		public StretchSelectionOperationGUI()
		{
			InitializeComponent();

			_operation = new StretchSelectionOperation();
			_operation.ProgressCallback = ShowProgress;
		}

		public virtual bool Execute(IAnalyzerImageChild imageChild)
		{
			ImageChild = imageChild;

			_newWidth = ImageChild.ChildBitmap.Width;
			_newHeight = ImageChild.ChildBitmap.Height;

			return (ShowDialog() == DialogResult.OK);
		}

		protected override void UpdateImage()
		{
			base.UpdateImage();

			_operation.SrcBitmap = SrcBitmap;
			_operation.DstBitmap = DstBitmap;
			_operation.NewWidth = _newWidth;
			_operation.NewHeight = _newHeight;
			_operation.SmoothSelection = _smoothBox.Checked;
			_operation.Apply();
		}

		protected override void UpdateDone()
		{
			base.UpdateDone();

			BeginInvoke(new Action(() =>
			{
				Cursor.Position = Cursor.Position;
				UpdateDisplay();
			}));
		}

		private void UpdateDisplay()
		{
			// The display bitmap is reallocated, and the old one disposed, only when the picture
			// box size changed.
			if ((_displayBitmap == null) || (_displayBitmap.Width != _pictureBox.Width) || (_displayBitmap.Height != _pictureBox.Height))
			{
				if (_displayBitmap != null)
				{
					_displayBitmap.Dispose();
				}
				_displayBitmap = new Bitmap(_pictureBox.Width, _pictureBox.Height);
			}

			using (Graphics gr = Graphics.FromImage(_displayBitmap))
			{
				gr.Clear(BackColor);
			}

			// Paints the operation output when a destination exists, otherwise the unchanged
			// image, holding its lock while painting at _imageScale.
			var bitmap = DstBitmap ?? ImageChild.ChildBitmap;
			lock (bitmap)
			{
				bitmap.PaintToBitmap(_displayBitmap, Point.Empty, _imageScale);
			}

			_pictureBox.Image = _displayBitmap;
		}

		private void HandleResize(object sender = null, EventArgs e = null)
		{
			if (ImageChild == null)
			{
				return;
			}

			var bitmap = _operation.SrcBitmap ?? ImageChild.ChildBitmap;

			// Fits the image into 75% of the client width and of the height above the OK button,
			// less a 2-pixel margin on each side, and never enlarges beyond 1.
			var img_scale = 0.75f * Math.Min(1, Math.Min((ClientSize.Width - 2f * 2) / bitmap.Width, (_okButton.Top - 2f * 2) / bitmap.Height));

			// Snaps down to the largest 1/i not above the fit, e.g. 0.3 gives 1/4; a fit below
			// 1/99 keeps the previous scale.
			for (int i = 1; i < 100; ++i)
			{
				if (1f / i <= img_scale)
				{
					_imageScale = 1f / i;
					break;
				}
			}

			// The splitter handlers ignore moves while this is false, so the layout below cannot
			// change the target size.
			_operationReady = false;

			var img_width = IntMath.Round(_newWidth * _imageScale);
			var img_height = IntMath.Round(_newHeight * _imageScale);

			// The right and bottom panels absorb the remaining space, leaving the picture box at
			// target size times scale, e.g. a 1000-pixel target at 1/2 gives 500.
			_rightPanel.Width = ClientSize.Width - _xSplitter.Width - img_width;
			_bottomPanel.Height = ClientSize.Height - _ySplitter.Height - img_height;
			_pictureBox.Width = img_width;
			_pictureBox.Height = img_height;

			_operationReady = true;

			UpdateDisplay();
		}

		private void HandleXSplitterMoved(object sender, SplitterEventArgs e)
		{
			if (_operationReady)
			{
				// Splitter position divided by scale gives pixels, e.g. 400 at 1/2 gives 800; the
				// other axis reverts to the source size so only one axis is stretched.
				_newWidth = IntMath.Round(_xSplitter.Left / _imageScale);
				if (_newHeight != _operation.SrcBitmap.Height)
				{
					_newHeight = _operation.SrcBitmap.Height;
					HandleResize();
				}
				UpdateLabel();
				StartUpdateTimer();
			}
		}

		private void HandleYSplitterMoved(object sender, SplitterEventArgs e)
		{
			if (_operationReady)
			{
				_newHeight = IntMath.Round(_ySplitter.Top / _imageScale);
				if (_newWidth != _operation.SrcBitmap.Width)
				{
					_newWidth = _operation.SrcBitmap.Width;
					HandleResize();
				}
				UpdateLabel();
				StartUpdateTimer();
			}
		}

		private void HandleResetButtonClick(object sender, EventArgs e)
		{
			// Reset restores the source size, lays the preview out again and reruns the operation.
			_newWidth = _operation.SrcBitmap.Width;
			_newHeight = _operation.SrcBitmap.Height;
			UpdateLabel();
			HandleResize();
			StartUpdateTimer();
		}

		private void _smoothBox_CheckedChanged(object sender, EventArgs e)
		{
			StartUpdateTimer();
		}

		private void UpdateLabel()
		{
			var bitmap = SrcBitmap ?? ImageChild.ChildBitmap;
			_stretchLabel.Text = $"{bitmap.Width} x {bitmap.Height} -> {_newWidth} x {_newHeight} W/H={(float) _newWidth / (float) _newHeight:F2}";
		}

		#region Designer

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			if (disposing && (_displayBitmap != null))
			{
				_displayBitmap.Dispose();
			}
			base.Dispose(disposing);
		}

		protected readonly StretchSelectionOperation _operation;

		private float _imageScale; // Scale factor for display: the operation is run on the true image resolution, but the output is scaled for display
		private bool _operationReady; // Operation can be executed only after this is true
		private Bitmap _displayBitmap;
		/// <summary>
		/// Target width and height in source pixels, not display pixels.
		/// </summary>
		private int _newWidth;
		private int _newHeight;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Splitter _xSplitter;
		private System.Windows.Forms.Panel _bottomPanel;
		private System.Windows.Forms.PictureBox _pictureBox;
		private System.Windows.Forms.Splitter _ySplitter;
		private System.Windows.Forms.Panel _rightPanel;
		private System.Windows.Forms.Button _resetButton;
		private System.Windows.Forms.Label _stretchLabel;
		private System.Windows.Forms.CheckBox _smoothBox;

		private void InitializeComponent()
		{
			this._pictureBox = new System.Windows.Forms.PictureBox();
			this._bottomPanel = new System.Windows.Forms.Panel();
			this._smoothBox = new System.Windows.Forms.CheckBox();
			this._stretchLabel = new System.Windows.Forms.Label();
			this._resetButton = new System.Windows.Forms.Button();
			this._xSplitter = new System.Windows.Forms.Splitter();
			this._ySplitter = new System.Windows.Forms.Splitter();
			this._rightPanel = new System.Windows.Forms.Panel();
			((System.ComponentModel.ISupportInitialize)(this._pictureBox)).BeginInit();
			this._bottomPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _cancelButton
			// 
			this._cancelButton.Location = new System.Drawing.Point(93, 626);
			// 
			// _originalButton
			// 
			this._originalButton.Location = new System.Drawing.Point(921, 626);
			// 
			// _okButton
			// 
			this._okButton.Location = new System.Drawing.Point(12, 626);
			// 
			// _pictureBox
			// 
			this._pictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._pictureBox.Location = new System.Drawing.Point(0, 0);
			this._pictureBox.Name = "_pictureBox";
			this._pictureBox.Size = new System.Drawing.Size(804, 547);
			this._pictureBox.TabIndex = 107;
			this._pictureBox.TabStop = false;
			// 
			// _bottomPanel
			// 
			this._bottomPanel.Controls.Add(this._smoothBox);
			this._bottomPanel.Controls.Add(this._stretchLabel);
			this._bottomPanel.Controls.Add(this._resetButton);
			this._bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._bottomPanel.Location = new System.Drawing.Point(0, 547);
			this._bottomPanel.Name = "_bottomPanel";
			this._bottomPanel.Size = new System.Drawing.Size(1008, 114);
			this._bottomPanel.TabIndex = 105;
			// 
			// _smoothBox
			// 
			this._smoothBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._smoothBox.AutoSize = true;
			this._smoothBox.Location = new System.Drawing.Point(183, 83);
			this._smoothBox.Name = "_smoothBox";
			this._smoothBox.Size = new System.Drawing.Size(62, 17);
			this._smoothBox.TabIndex = 2;
			this._smoothBox.Text = "Smooth";
			this._smoothBox.UseVisualStyleBackColor = true;
			this._smoothBox.CheckedChanged += new System.EventHandler(this._smoothBox_CheckedChanged);
			// 
			// _stretchLabel
			// 
			this._stretchLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._stretchLabel.AutoSize = true;
			this._stretchLabel.Location = new System.Drawing.Point(261, 84);
			this._stretchLabel.Name = "_stretchLabel";
			this._stretchLabel.Size = new System.Drawing.Size(141, 13);
			this._stretchLabel.TabIndex = 1;
			this._stretchLabel.Text = "Drag image border to stretch";
			// 
			// _resetButton
			// 
			this._resetButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._resetButton.Location = new System.Drawing.Point(840, 79);
			this._resetButton.Name = "_resetButton";
			this._resetButton.Size = new System.Drawing.Size(75, 23);
			this._resetButton.TabIndex = 0;
			this._resetButton.Text = "Reset";
			this._resetButton.UseVisualStyleBackColor = true;
			this._resetButton.Click += new System.EventHandler(this.HandleResetButtonClick);
			// 
			// _xSplitter
			// 
			this._xSplitter.BackColor = System.Drawing.SystemColors.ControlDark;
			this._xSplitter.Dock = System.Windows.Forms.DockStyle.Right;
			this._xSplitter.Location = new System.Drawing.Point(804, 0);
			this._xSplitter.MinExtra = 0;
			this._xSplitter.MinSize = 0;
			this._xSplitter.Name = "_xSplitter";
			this._xSplitter.Size = new System.Drawing.Size(4, 547);
			this._xSplitter.TabIndex = 104;
			this._xSplitter.TabStop = false;
			this._xSplitter.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.HandleXSplitterMoved);
			// 
			// _ySplitter
			// 
			this._ySplitter.BackColor = System.Drawing.SystemColors.ControlDark;
			this._ySplitter.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._ySplitter.Location = new System.Drawing.Point(0, 543);
			this._ySplitter.MinExtra = 0;
			this._ySplitter.MinSize = 0;
			this._ySplitter.Name = "_ySplitter";
			this._ySplitter.Size = new System.Drawing.Size(804, 4);
			this._ySplitter.TabIndex = 109;
			this._ySplitter.TabStop = false;
			this._ySplitter.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.HandleYSplitterMoved);
			// 
			// _rightPanel
			// 
			this._rightPanel.Dock = System.Windows.Forms.DockStyle.Right;
			this._rightPanel.Location = new System.Drawing.Point(808, 0);
			this._rightPanel.Name = "_rightPanel";
			this._rightPanel.Size = new System.Drawing.Size(200, 547);
			this._rightPanel.TabIndex = 103;
			// 
			// StretchSelectionOperationGUI
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1008, 661);
			this.Controls.Add(this._ySplitter);
			this.Controls.Add(this._pictureBox);
			this.Controls.Add(this._xSplitter);
			this.Controls.Add(this._rightPanel);
			this.Controls.Add(this._bottomPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "StretchSelectionOperationGUI";
			this.Opacity = 1D;
			this.Text = "Stretch selection";
			this.Shown += new System.EventHandler(this.HandleResize);
			this.Resize += new System.EventHandler(this.HandleResize);
			this.Controls.SetChildIndex(this._bottomPanel, 0);
			this.Controls.SetChildIndex(this._rightPanel, 0);
			this.Controls.SetChildIndex(this._xSplitter, 0);
			this.Controls.SetChildIndex(this._pictureBox, 0);
			this.Controls.SetChildIndex(this._ySplitter, 0);
			this.Controls.SetChildIndex(this._cancelButton, 0);
			this.Controls.SetChildIndex(this._okButton, 0);
			this.Controls.SetChildIndex(this._originalButton, 0);
			((System.ComponentModel.ISupportInitialize)(this._pictureBox)).EndInit();
			this._bottomPanel.ResumeLayout(false);
			this._bottomPanel.PerformLayout();
			this.ResumeLayout(false);
		}

		#endregion
	}
}
