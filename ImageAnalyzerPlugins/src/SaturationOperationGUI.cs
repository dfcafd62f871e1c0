/*
 * Adjusts saturation, vibrance, per-channel weights and color temperature from six trackbars,
 * whose values are percentages except temperature in kelvin. UpdateImage divides the percentages
 * by 100 and applies a SaturationOperation from SrcBitmap to DstBitmap. Then, only when the
 * temperature differs from 6550, it applies a ColorTemperatureOperation in place on DstBitmap.
 * Execute sets the ranges, taking the weight defaults from the saturation operation, and shows the
 * dialog.
 */
using System.Windows.Forms;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;

namespace ImageAnalyzerPlugins
{
    class SaturationOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
    {
        SaturationOperation _saturationOp = new SaturationOperation();
        ColorTemperatureOperation _colorTemperatureOp = new ColorTemperatureOperation();

        protected override int ParamCount()
        {
            return 6;
        }

        protected override void UpdateImage()
        {
            base.UpdateImage();

            _saturationOp.SrcBitmap = SrcBitmap;
            _saturationOp.DstBitmap = DstBitmap;
            // The sliders are in percent: 150 gives 1.5, and the default 100 gives 1.
            _saturationOp.Saturation = Params[0].Value / 100f;
            _saturationOp.Vibrance = Params[1].Value / 100f;
            _saturationOp.WeightR = Params[3].Value / 100f;
            _saturationOp.WeightG = Params[4].Value / 100f;
            _saturationOp.WeightB = Params[5].Value / 100f;
            _saturationOp.Apply();

            // 6550 is the slider's starting value and counts as no change, so the temperature pass
            // is skipped at the default.
            if (Params[2].Value != 6550)
            {
                _colorTemperatureOp.DstBitmap = DstBitmap;
                _colorTemperatureOp.ColorTemperature = Params[2].Value;
                _colorTemperatureOp.Apply();
            }
        }

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            Text = "Color saturation";
            Params[0].Label.Text = "Saturation:";
            Params[0].Min = 0;
            Params[0].Max = 2000;
            Params[0].TrackBarMax = 300;
            Params[0].TrackBarStep = 25;
            Params[0].Value = 100;

            Params[1].Label.Text = "Vibrance:";
            Params[1].Min = 0;
            Params[1].Max = 2000;
            Params[1].TrackBarMax = 300;
            Params[1].TrackBarStep = 25;
            Params[1].Value = 100;

            Params[2].Label.Text = "Color temperature (K):";
            Params[2].Min = 1000;
            Params[2].Max = 40000;
            Params[2].Format = "0";
            Params[2].TrackBarMin = 4000;
            Params[2].TrackBarMax = 10000;
            Params[2].TrackBarStep = 1000;
            Params[2].Value = 6550;

            Params[3].Label.Text = "Red channel weight:";
            Params[3].Min = 0;
            Params[3].Max = 100;
            Params[3].Format = "0.0";
            Params[3].TrackBarStep = 25;
            // The defaults are scaled up by 100 so that UpdateImage's division hands the operation
            // its own weights back unchanged.
            Params[3].Value = _saturationOp.WeightR * 100;

            Params[4].Label.Text = "Green channel weight:";
            Params[4].Min = 0;
            Params[4].Max = 100;
            Params[4].Format = "0.0";
            Params[4].TrackBarStep = 25;
            Params[4].Value = _saturationOp.WeightG * 100;

            Params[5].Label.Text = "Blue channel weight:";
            Params[5].Min = 0;
            Params[5].Max = 100;
            Params[5].Format = "0.0";
            Params[5].TrackBarStep = 25;
            Params[5].Value = _saturationOp.WeightB * 100;

            ImageChild = imageChild;
            return ShowDialog() == DialogResult.OK;
        }
    }
}
