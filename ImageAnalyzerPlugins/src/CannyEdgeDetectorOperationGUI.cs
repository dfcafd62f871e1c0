/*
 * Shows a modal dialog with two trackbar parameters, high and low threshold, each on 0..1 in steps
 * of 0.1, and runs Canny edge detection with them. Execute sets up the trackbars and stores the
 * image child before the dialog opens. UpdateImage runs the base update, then passes the form's
 * bitmaps and both values to one detector instance and applies it.
 */
using System.Windows.Forms;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using IxriVia.ImageProcessing.Forms;

namespace ImageAnalyzerPlugins
{
    internal class CannyEdgeDetectorOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
    {
        private CannyEdgeDetector _operation = new CannyEdgeDetector();

        protected override int ParamCount()
        {
            return 2 ;
        }

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            Text = "Canny edge detector";
            Params[0].Label.Text = "High threshold:";
            Params[0].TrackBarMin = 0;
            Params[0].TrackBarMax = 1;
            Params[0].TrackBarStep = .1f;
            Params[0].Format = "0.00";
            Params[0].Value = .2f;

            Params[1].Label.Text = "Low threshold:";
            Params[1].TrackBarMin = 0;
            Params[1].TrackBarMax = 1;
            Params[1].TrackBarStep = .1f;
            Params[1].Format = "0.00";
            Params[1].Value = .1f;

            ImageChild = imageChild;
            return ShowDialog() == DialogResult.OK;
        }

        protected override void UpdateImage()
        {
            base.UpdateImage();
            
            _operation.SrcBitmap = SrcBitmap;
            _operation.DstBitmap = DstBitmap;

            // Params[0] feeds the high threshold and Params[1] the low one, so with the defaults
            // the high threshold is 0.2 and the low one 0.1.
            _operation.HighThreshold = Params[0].Value;
            _operation.LowThreshold = Params[1].Value;

            _operation.Apply();
        }
    }
}
