/*
 * Runs a domain transform filter from a dialog of five trackbar parameters and two combo boxes.
 * Execute sets the parameter ranges from the operation's defaults and the source image's gamma. It
 * fills a joint-image list with open images of matching size and shows the dialog modally. Each
 * UpdateImage copies the current parameter values and the chosen joint image into one reused
 * DomainTransformFilterOperation, then applies it from SrcBitmap to DstBitmap. The domain combo
 * sets the operation's LogDomain flag directly.
 */
using System;
using System.Windows.Forms;
using System.IO;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;
using IxriVia.Mathematics;
using IxriVia.Utilities;
using IxriVia.Utilities.GUI;

namespace ImageAnalyzerPlugins
{
    class DomainTransformFilterOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
    {
        /// <summary>
        /// Field initializers run in textual order, so the order of these five declarations decides
        /// which value from FirstParamValue and NextParamValue each name receives.
        /// </summary>
        readonly int _sigmaSParam = FirstParamValue;
        readonly int _sigmaRParam = NextParamValue;
        readonly int _sharpenParam = NextParamValue;
        readonly int _numIterationsParam = NextParamValue;
        readonly int _gammaAdjustParam = NextParamValue;

        double _srcGamma;
        PlanarBitmap _jointImage;

        /// <summary>
        /// One operation instance serves every preview, so settings not copied in UpdateImage
        /// persist between calls. LogDomain, set by the domain combo, is one of them.
        /// </summary>
        DomainTransformFilterOperation _operation = new DomainTransformFilterOperation();

        protected override int ParamCount()
        {
            return 5;
        }

        /// <summary>
        /// Every trackbar value is reread on each call, so any slider change is picked up on the
        /// next preview.
        /// </summary>
        protected override void UpdateImage()
        {
            base.UpdateImage();

            _operation.SrcBitmap = SrcBitmap;
            _operation.DstBitmap = DstBitmap;
            _operation.SigmaS = Params[_sigmaSParam].Value;
            _operation.SigmaR = Params[_sigmaRParam].Value;
            _operation.SharpenAmount = Params[_sharpenParam].Value;
            _operation.NumIterations = Params[_numIterationsParam].IntValue;
            _operation.Gamma = Params[_gammaAdjustParam].Value;
            _operation.JointImage = _jointImage;
            _operation.Apply();
        }

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            Text = "Domain transform filter";

            OperationParam param = Params[_sigmaSParam];
            param.Label.Text = "Filter spatial standard deviation:";
            ToolTip toolTip = new ToolTip();
            toolTip.SetToolTip(param.Label, "(sigma_s)");
            param.Min = 0f;
            param.Max = 100000f;
            param.TrackBarMax = 100f;
            param.TrackBarStep = 10f;
            param.Format = "0.00";
            param.Value = (float)_operation.SigmaS;

            param = Params[_sigmaRParam];
            param.Label.Text = "Filter range standard deviation:";
            toolTip.SetToolTip(param.Label, "(sigma_r)");
            param.Min = 0.00001f;
            param.Max = 100000f;
            param.TrackBarMax = 2f;
            param.TrackBarStep = 1.0f;
            param.Format = "0.00";
            param.Value = (float)_operation.SigmaR;

            param = Params[_sharpenParam];
            param.Label.Text = "Sharpen amount:";
            param.Min = 0f;
            param.Max = 4f;
            param.TrackBarStep = 1.0f;
            param.Format = "0.00";
            param.Value = (float)_operation.SharpenAmount;

            param = Params[_numIterationsParam];
            param.Label.Text = "Number of iterations";
            param.Min = 1f;
            param.Max = 20f;
            param.TrackBarStep = 10f;
            param.Format = "0";
            param.Value = 3;

            param = Params[_gammaAdjustParam];
            param.Label.Text = "Image gamma:";
            param.Min = 0.2f;
            param.Max = 4f;
            param.TrackBarStep = 1.0f;
            param.Format = "0.00";
            param.Value = 1;
            // The source gamma is saved so that a reset can return the gamma parameter to the
            // image's own value rather than a fixed default.
            _srcGamma = imageChild.ChildBitmap.Gamma;
            param.Value = (float)_srcGamma;

            ComboBox jointImageCombo = AddComboBox("Joint image:", null);
            jointImageCombo.Items.Add("<none>");

            // Only open images with exactly the source's width and height are offered. For
            // example, a 640x480 source lists only other 640x480 images. Each listed image's Name
            // is shortened to its file name in place.
            foreach (PlanarBitmap img in ((AnalyzerImageChild)imageChild).OpenImages())
            {
                if (img.Width == imageChild.ChildBitmap.Width && img.Height == imageChild.ChildBitmap.Height)
                {
                    img.Name = Path.GetFileName(img.Name);
                    jointImageCombo.Items.Add(img);
                }
            }

            // Index 0 is selected before the handler is attached, so the handler does not run here
            // and _jointImage keeps its default of null until the user picks an entry.
            jointImageCombo.SelectedIndex = 0;
            jointImageCombo.SelectedIndexChanged += delegate
            {
                _jointImage = jointImageCombo.SelectedItem as PlanarBitmap;
                // The new joint image reaches the operation only on the next UpdateImage, which
                // copies _jointImage into JointImage.
                _operation.SourceChanged();
            };

            // The slot at index ParamCount(), here 5, is one past the last trackbar parameter.
            if (PrevValues != null)
                PrevValues[ParamCount()] = 0;

            ComboBox domainCombo = AddComboBox("Domain:", null);
            domainCombo.Items.Add("Linear");
            domainCombo.Items.Add("Logarithmic");
            // This handler is attached before SelectedIndex is set to 0. That assignment therefore
            // raises it, which initialises LogDomain to false and enables gamma. Choosing
            // Logarithmic disables the gamma parameter.
            domainCombo.SelectedIndexChanged += delegate
            {
                _operation.LogDomain = domainCombo.SelectedIndex == 1;
                Params[_gammaAdjustParam].Enabled = !_operation.LogDomain;
            };
            domainCombo.SelectedIndex = 0;

            ImageChild = imageChild;
            // Returns true only when the dialog closes with OK.
            return ShowDialog() == DialogResult.OK;
        }

        protected override void HandleResetButtonClick(object sender, EventArgs e)
        {
            base.HandleResetButtonClick(sender, e);
            // After the base reset, gamma goes back to the source image's value.
            Params[_gammaAdjustParam].Value = (float)_srcGamma;
        }
    }
}
