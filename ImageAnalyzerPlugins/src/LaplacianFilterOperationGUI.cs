/*
 * Drives a Laplacian pyramid filter from a dialog of eight trackbar parameters and a fast-preview
 * check box, then post-processes the result. Each UpdateImage copies threshold, alpha, beta and
 * the preview flag into one reused LaplacianFilterOperation and applies it. It then optionally
 * runs a local contrast stretch, a contrast change and a saturation change on DstBitmap before
 * setting its gamma. Parameter indexes are protected fields so a subclass can renumber them. The
 * operation's progress callback aborts the run when BreakOperation is set and otherwise forwards
 * progress to the UI thread.
 */
using System;
using System.Windows.Forms;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;
using IxriVia.Mathematics;
using IxriVia.Utilities;
using IxriVia.Utilities.GUI;

namespace ImageAnalyzerPlugins
{
    class LaplacianFilterOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
    {
        protected LaplacianFilterOperation _operation = new LaplacianFilterOperation();
        /// <summary>
        /// A derived class may reassign these indexes in its constructor, so every Params lookup in
        /// this class goes through these fields.
        /// </summary>
        protected int _thresholdParam = 0;
        protected int _alphaParam = 1;
        protected int _betaParam = 2;
        protected int _localMinMaxFilterParam = 3;
        protected int _outlierReductionFilterParam = 4;
        protected int _gammaAdjustParam = 5;
        protected int _extraContrastParam = 6;
        protected int _colorSaturationParam = 7;

        CheckBox _fastPreviewBox;
        float _srcGamma;

        protected override int ParamCount()
        {
            return 8;
        }

        protected override void UpdateImage()
        {
            // The progress callback throws AbortException when BreakOperation is set. Reporting 0
            // before any work lets a pending break stop the update early.
            _operation.ProgressCallback(0);
            base.UpdateImage();

            _operation.SrcBitmap = SrcBitmap;
            _operation.DstBitmap = DstBitmap;
            _operation.Preview = _fastPreviewBox.Checked;
            _operation.Threshold = Params[_thresholdParam].Value;
            _operation.Alpha = Params[_alphaParam].Value;
            _operation.Beta = Params[_betaParam].Value;
            // When the local contrast slider sits at its maximum (400, within 0.00001), outlier
            // reduction is left to the Laplacian operation. Below that, NaN marks that it is
            // skipped there and done by a separate pass after Apply.
            if (Params[_localMinMaxFilterParam].Value > (Params[_localMinMaxFilterParam].Max - 0.00001))
                _operation.OutlierReductionFilterSize = Params[_outlierReductionFilterParam].Value;
            else
                _operation.OutlierReductionFilterSize = float.NaN;

            _operation.Apply();
            // Reads back the NaN marker set above to decide whether the separate local contrast
            // pass runs.
            if (float.IsNaN(_operation.OutlierReductionFilterSize))
            {
                IncreaseLocalContrastOperation op = new IncreaseLocalContrastOperation();
                op.DstBitmap = DstBitmap;
                // The filter size is the slider's percentage of the image diagonal. A 3000x4000
                // result has a 5000-pixel diagonal, so a slider value of 40 gives 2000.
                op.LocalMinMaxFilterSize = (float)(Math.Sqrt(RealMath.Sqr((float)DstBitmap.Width) + RealMath.Sqr((float)DstBitmap.Height)) * Params[_localMinMaxFilterParam].Value / 100.0);
                op.OutlierReductionFilterSize = Params[_outlierReductionFilterParam].Value;
                op.Operation = IncreaseLocalContrastOperation.OperationType.FIRIncreaseLocalContrast;
                op.Apply();
            }

            // Neutral values (contrast 0, saturation 1) skip these passes; each pass works in
            // place on DstBitmap.
            if (Params[_extraContrastParam].Value != 0.0f)
            {
                ContrastOperation contrastOp = new ContrastOperation();
                contrastOp.Contrast = Params[_extraContrastParam].Value;
                contrastOp.DstBitmap = DstBitmap;
                contrastOp.Apply();
            }
            if (Params[_colorSaturationParam].Value != 1.0f)
            {
                SaturationOperation saturationOp = new SaturationOperation();
                saturationOp.Vibrance = Params[_colorSaturationParam].Value;
                saturationOp.DstBitmap = DstBitmap;
                saturationOp.Apply();
            }
            // Gamma is assigned to the result after all pixel passes.
            DstBitmap.Gamma = Params[_gammaAdjustParam].Value;
            // Reporting 100 passes through the break check once more at the end.
            _operation.ProgressCallback(100);
        }

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            Text = "Laplacian pyramid filter";

            // KeyPreview lets the form see Ctrl+C and Ctrl+Insert even while a child control has
            // focus.
            KeyPreview = true;
            KeyDown += new KeyEventHandler(form_KeyDown);

            OperationParam param = Params[_thresholdParam];
            param.Label.Text = "Detail threshold:";
            param.Min = -10f;
            param.Max = 10f;
            param.TrackBarMin = -1f;
            param.TrackBarMax = 2f;
            param.TrackBarStep = 0.5f;
            param.Format = "0.00";
            param.Value = 0.2f;

            param = Params[_alphaParam];
            param.Label.Text = "Detail handling: (<1 to enhance, >1 to smooth)";
            param.Min = 0.00001f;
            param.Max = 100000f;
            param.TrackBarMax = 4f;
            param.TrackBarStep = 1.0f;
            param.Format = "0.00";
            param.Value = 1.0f;

            param = Params[_betaParam];
            param.Label.Text = "Tone manipulation: (<1 to compress dynamic range)";
            param.Min = 0f;
            param.Max = 2f;
            param.TrackBarStep = 0.5f;
            param.Format = "0.00";
            param.Value = 0.2f;

            param = Params[_outlierReductionFilterParam];
            param.Label.Text = "Outlier reduction: (Increase to clip histogram)";
            param.Min = 0f;
            param.Max = 2000f;
            param.TrackBarMax = 50f;
            param.TrackBarStep = 10f;
            param.Format = "0.0";
            param.Value = 10.0f;

            param = Params[_localMinMaxFilterParam];
            param.Label.Text = "Local contrast filter size: (Decrease to localize histogram stretch)";
            param.Min = 1f;
            param.Max = 400f;
            param.TrackBarStep = 50f;
            param.Format = "0.0";
            // The default of 400 equals Max. By default, outlier reduction therefore happens
            // inside the Laplacian operation and no separate contrast pass runs.
            param.Value = 400;

            param = Params[_colorSaturationParam];
            param.Label.Text = "Color saturation:";
            param.Min = 0f;
            param.Max = 10f;
            param.TrackBarMax = 3f;
            param.TrackBarStep = 0.5f;
            param.Format = "0.00";
            param.Value = 1.0f;

            param = Params[_extraContrastParam];
            param.Label.Text = "Contrast adjustment:";
            param.Min = -1f;
            param.Max = 2f;
            param.TrackBarStep = 1f;
            param.Format = "0.00";
            param.Value = 0;

            param = Params[_gammaAdjustParam];
            param.Label.Text = "Image gamma:";
            param.Min = 0.2f;
            param.Max = 4f;
            param.TrackBarStep = 1.0f;
            param.Format = "0.00";
            _srcGamma = imageChild.ChildBitmap.Gamma;
            param.Value = _srcGamma;

            // Records the source gamma in the previous-value slot of the gamma parameter.
            if (PrevValues != null)
                PrevValues[_gammaAdjustParam] = _srcGamma;

            _fastPreviewBox = new CheckBox();
            ToolTip toolTip = new ToolTip();
            toolTip.SetToolTip(_fastPreviewBox, "Fast low resolution preview");
            _fastPreviewBox.Text = "Preview";
            // The box sits on the button row, aligned with OK and to the right of Cancel. Toggling
            // it calls StartUpdateTimer.
            _fastPreviewBox.Parent = this;
            _fastPreviewBox.Top = _okButton.Top;
            _fastPreviewBox.Width = 200;
            _fastPreviewBox.Left = _cancelButton.Right + 8;
            _fastPreviewBox.CheckedChanged += new EventHandler(this.StartUpdateTimer);
            // BeginInvoke posts the progress display update to the form's UI thread without
            // blocking the caller. The AbortException thrown on BreakOperation unwinds out of the
            // running operation.
            _operation.ProgressCallback = new Action<float>((progress) =>
            {
                if (BreakOperation)
                    throw new IxriVia.Utilities.Exceptions.AbortException();
                BeginInvoke(new Action(() =>
            {
                CSharpWrapper.SetProgress(progress);
            }));
            });

            ImageChild = imageChild;
            return ShowDialog() == DialogResult.OK;
        }

        void form_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control)
            {
                if (e.KeyCode == Keys.C || e.KeyCode == Keys.Insert)
                {
                    // Copies the current result to the clipboard under a wait cursor.
                    ClassExtensions.SetWaitCursor(this, new Action(DstBitmap.CopyToClipboard));
                }
            }
        }

        protected override void HandleResetButtonClick(object sender, EventArgs e)
        {
            base.HandleResetButtonClick(sender, e);
            // Reset returns gamma to the source image's value instead of the base default.
            Params[_gammaAdjustParam].Value = _srcGamma;
        }

        protected override void HandleOkButtonClick(object sender, EventArgs e)
        {
            // Unchecking preview before OK means any update run while accepting reads Preview as
            // false, rather than producing the fast low-resolution preview.
            _fastPreviewBox.Checked = false;
            base.HandleOkButtonClick(sender, e);
        }

    }
}
