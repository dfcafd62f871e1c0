/*
 * Image Analyzer variants of the local contrast dialog. One feeds the host selection into white
 * balance, one only supplies a file picker, and two preview variants retitle the form. The simpler
 * preview variant also hides two combos and cuts the parameters down to one tab.
 */
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.Operations;
using IxriVia.Mathematics.LinearAlgebra;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ImageAnalyzerPlugins
{
    class IncreaseLocalContrastOperationIA : IncreaseLocalContrastOperationGUI
    {
        public override bool Execute(IAnalyzerImageChild imageChild)
        {
            // Only three-plane images get the host selection as the white balance mask. An
            // all-zero mask means nothing is selected, so it is dropped.
            if (imageChild.ChildBitmap.PlaneCount == 3)
            {
                _whiteBalanceOp.SelectionMask = ((AnalyzerImageChild)imageChild).GetMask(null);
                if (_whiteBalanceOp.SelectionMask != null && _whiteBalanceOp.SelectionMask.Max() == 0)
                    _whiteBalanceOp.SelectionMask = null;
            }


            return base.Execute(imageChild);
        }
    }

    class ImportHDR : IncreaseLocalContrastOperationGUI
    {
        /// <summary>
        /// Shows an open-file dialog with high bit depth formats listed first. It returns the
        /// chosen path, or null when the dialog is not confirmed.
        /// </summary>
        internal static string SelectFile()
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "High bit depth formats (*.tif;*.png;*.hdr;*.jxr;*.psd)|*.tif;*.tiff;*.png;*.hdr;*.jxr;*.psd|" + PlanarBitmap.GetFileFormatFilter();
                if (openFileDialog.ShowDialog() != DialogResult.OK)
                    return null;

                return openFileDialog.FileName;
            }
        }
    }

    class IncreaseLocalContrastOperationAdvancedPS : IncreaseLocalContrastOperationIA
    {
        public IncreaseLocalContrastOperationAdvancedPS()
        {
            ShowPreviewPanel();

            LayoutEventHandler handleLayout = null;
            // The handler detaches itself, so the title is set only on the first layout.
            handleLayout = (s, e) => 
            {
                this.Layout -= handleLayout;
                this.Text = "Local contrast and tone mapping, advanced";
            };
            this.Layout += handleLayout;
        }
    }

    class IncreaseLocalContrastOperationPS : IncreaseLocalContrastOperationAdvancedPS
    {
        public IncreaseLocalContrastOperationPS()
        {
            LayoutEventHandler handleLayout = null;
            // On the first layout, hides the operation and denoising combos together with the
            // labels kept in their Tag properties.
            handleLayout = (s, e) =>
            {
                this.Layout -= handleLayout;
                this.Text = "Local contrast and tone mapping";
                ((Label)_operationCombo.Tag).Visible = false;
                ((Label)_denoisingCombo.Tag).Visible = false;
                _operationCombo.Visible = false;
                _denoisingCombo.Visible = false;
            };
            this.Layout += handleLayout;
        }

        protected int _paramCount;

        protected override int ParamCount()
        {
            // Zero means the count is not yet computed. The NextParamValue read on the first call
            // is cached for all later calls.
            if (_paramCount == 0)
                _paramCount = BitmapOperationTrackbarForm.NextParamValue;
            return _paramCount;
        }

        protected override KeyValuePair<string, int[]>[] ParamTabs()
        {
            // Only these ten parameters are shown, all on a single Local Contrast tab.
            var contrastParams = new int[] { _minFilterSizeParam, _maxFilterSizeParam,
                _alphaParam, _betaParam, _thresholdParam, _maxContrastParam, _outlierReductionFilterParam, _brightnessParam, _globalContrastParam, _colorSaturationParam };

            return new KeyValuePair<string, int[]>[] { new KeyValuePair<string, int[]>("Local Contrast", contrastParams) };
        }
    }
}
