/*
 * Lets the user set the high and low thresholds of a CannyEdgeDetector on two sliders over 0..1,
 * starting at 0.2 and 0.1. UpdateImage passes the base form's SrcBitmap and DstBitmap, together
 * with both slider values, to the detector and applies it.
 */
using System.Windows.Forms;
using IxriVia.ImageProcessing.Operations;

namespace IxriVia.ImageProcessing.Forms
{
    public class CannyEdgeDetectorOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
    {
        private readonly CannyEdgeDetector _operation = new CannyEdgeDetector();

        /// <summary>
        /// Two sliders: index 0 is the high threshold and index 1 the low one, which Execute and
        /// UpdateImage both rely on.
        /// </summary>
        protected override int ParamCount()
        {
            return 2;
        }

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            Text = "Canny edge detector";
            Params[0].Label.Text = "High threshold:";
            Params[0].TrackBarMin = 0.0f;
            Params[0].TrackBarMax = 1.0f;
            Params[0].TrackBarStep = 0.1f;
            Params[0].Format = "0.00";
            Params[0].Value = 0.2f;
            Params[1].Label.Text = "Low threshold:";
            Params[1].TrackBarMin = 0.0f;
            Params[1].TrackBarMax = 1.0f;
            Params[1].TrackBarStep = 0.1f;
            Params[1].Format = "0.00";
            Params[1].Value = 0.1f;

            ImageChild = imageChild;
            return ShowDialog() == DialogResult.OK;
        }

        protected override void UpdateImage()
        {
            base.UpdateImage();
            _operation.SrcBitmap = SrcBitmap;
            _operation.DstBitmap = DstBitmap;
            _operation.HighThreshold = Params[0].Value;
            _operation.LowThreshold = Params[1].Value;
            _operation.Apply();
        }
    }
}
