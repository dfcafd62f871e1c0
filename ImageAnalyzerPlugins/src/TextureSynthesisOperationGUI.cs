/*
 * Runs patch-match texture synthesis with three integer parameters: pyramid levels, iterations and
 * patch size. Execute attaches the active child's mask and progress reporting. It effectively
 * stops timed previews by setting the update timer interval to int.MaxValue, and turns the
 * original button into a Preview button, so synthesis runs on demand. When OK is pressed while the
 * timer is still enabled, one last preview is computed first.
 */
using System;
using System.Windows.Forms;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;

namespace ImageAnalyzerPlugins
{
    class TextureSynthesisOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
    {
        TextureSynthesisPatchMatchOperation _op = new TextureSynthesisPatchMatchOperation();

        protected override int ParamCount()
        {
            return 3;
        }

        /// <summary>
        /// Field initializers run before the base constructor, so _op is already set whenever this
        /// is called and the method returns true.
        /// </summary>
        protected override bool InPlaceOperation()
        {
            return _op != null;
        }

        protected override void UpdateImage()
        {
            base.UpdateImage();

            _op.ScaleLevels = Params[0].IntValue;
            _op.PatchMatchIterations = Params[1].IntValue;
            _op.PatchSize = Params[2].IntValue;
            _op.DstBitmap = DstBitmap;
            _op.Apply();
        }

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            _op.ProgressCallback = new Action<float>(ShowProgress);
            _op.Mask = ((AnalyzerImageChild)imageChild).GetMask(null);

            MeasureUpdateTime = true;
            // An interval of int.MaxValue milliseconds, about 24.8 days, means the timer
            // practically never fires; previews come from the Preview button instead.
            _updateTimer.Interval = int.MaxValue;
            _originalButton.Text = "Preview";
            _originalButton.Click += new EventHandler(PreviewButton_Click);
            // The button's original key and mouse handlers are detached, so it acts only as a
            // Preview button.
            _originalButton.KeyDown -= HandleOriginalButtonKeyDown;
            _originalButton.MouseDown -= HandleOriginalButtonMouseDown;
            _originalButton.MouseUp -= HandleOriginalButtonMouseUp;

            Text = "Texture synthesis";

            Params[0].Label.Text = "Gaussian pyramid levels:";
            Params[0].Format = "0";
            Params[0].Min = 1f;
            Params[0].Max = 10f;
            Params[0].Value = 1f;
            Params[0].TrackBarStep = 1f;

            Params[1].Label.Text = "Number of iterations:";
            Params[1].Format = "0";
            Params[1].Min = 1;
            Params[1].Max = 1000f;
            Params[1].TrackBarMax = 50f;
            Params[1].TrackBarStep = 5f;
            Params[1].Value = 30f;

            Params[2].Label.Text = "Texel size:";            
            Params[2].Format = "0";
            Params[2].Min = 3;
            Params[2].Max = 111f;
            Params[2].TrackBarMax = 25f;
            Params[2].TrackBarStep = 3f;
            Params[2].Value = 7f;

            ImageChild = imageChild;
            return ShowDialog() == DialogResult.OK;
        }

        void PreviewButton_Click(object sender, EventArgs e)
        {
            UpdatePreview();
        }

        protected override void HandleOkButtonClick(object sender, EventArgs e)
        {
            // Because the timer practically never fires, an enabled timer here leads to the
            // preview being computed now, before OK is handled.
            if (_updateTimer.Enabled)
                UpdatePreview();
            
            base.HandleOkButtonClick(sender, e);
        }
    }
}
