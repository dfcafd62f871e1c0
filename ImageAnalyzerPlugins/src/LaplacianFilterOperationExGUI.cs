/*
 * Extends the Laplacian pyramid dialog with min and max pyramid-level parameters at indexes 3 and
 * 4, plus a linear/log domain combo. The constructor moves the base class's later parameter
 * indexes up to 5–9, and ParamCount grows from 8 to 10. Execute configures the two level sliders
 * and the combo, then hands over to the base Execute, which sets up the remaining parameters and
 * shows the dialog.
 */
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
    class LaplacianFilterOperationExGUI : LaplacianFilterOperationGUI
    {
        const int _minLevelParam = 3;
        const int _maxLevelParam = 4;

        protected override int ParamCount()
        {
            return 10;
        }

        ComboBox _domainCombo;

        /// <summary>
        /// The base field initializers have already run when this body executes. These assignments
        /// therefore replace the base indexes 3–7 before any Params lookup uses them.
        /// </summary>
        public LaplacianFilterOperationExGUI()
        {
            _localMinMaxFilterParam = 5;
            _outlierReductionFilterParam = 6;
            _gammaAdjustParam = 7;
            _extraContrastParam = 8;
            _colorSaturationParam = 9;
        }

        public override bool Execute(IAnalyzerImageChild imageChild)
        {
            ToolTip toolTip = new ToolTip();
            toolTip.SetToolTip(Params[_thresholdParam].Label, "(sigma_r)");
            toolTip.SetToolTip(Params[_alphaParam].Label, "(alpha)");
            toolTip.SetToolTip(Params[_betaParam].Label, "(beta)");

            // Two levels fewer than GetMaxLevels reports for the first plane are offered. For
            // example, if it reports 9, both sliders span 0 to 7 and max level starts at 7.
            int maxLevels = LaplacianFilterOperation.GetMaxLevels(imageChild.ChildBitmap[0]) - 2;

            OperationParam param = Params[_minLevelParam];
            param.Label.Text = "Min level: (Lower levels represent fine details)";
            param.Min = 0f;
            param.Max = maxLevels;
            param.TrackBarStep = 10f;
            param.Format = "0";
            param.Value = 0f;

            param = Params[_maxLevelParam];
            param.Label.Text = "Max level: (Higher levels represent larger features)";
            param.Min = 0f;
            param.Max = maxLevels;
            param.TrackBarStep = 10f;
            param.Format = "0";
            param.Value = maxLevels;

            // Keeps the stored previous max-level value in step with this image's computed
            // maximum.
            if (PrevValues != null)
                PrevValues[_maxLevelParam] = maxLevels;

            _domainCombo = AddComboBox("Domain:", null);
            _domainCombo.Items.Add("Linear");
            _domainCombo.Items.Add("Logarithmic");
            _domainCombo.SelectedIndexChanged += delegate
            {
                _operation.LogDomain = _domainCombo.SelectedIndex == 1;
            };
            // The handler is already attached, so selecting index 1 sets LogDomain to true; this
            // dialog starts in the logarithmic domain.
            _domainCombo.SelectedIndex = 1;

            return base.Execute(imageChild);
        }

        protected override void UpdateImage()
        {
            // The level bounds are set before base.UpdateImage, which applies the operation.
            _operation.MinLevel = Params[_minLevelParam].IntValue;
            _operation.MaxLevel = Params[_maxLevelParam].IntValue;
            base.UpdateImage();
        }
    }
}
