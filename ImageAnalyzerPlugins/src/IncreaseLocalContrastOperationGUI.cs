/*
 * Collects slider settings for a chain of bitmap operations and runs that chain from the source
 * bitmap into DstBitmap. The chain runs in this order: optional Laplacian tone mapping, white
 * balance, color temperature, a local contrast stage that is always queued, saturation, noise
 * filtering and sharpening. Execute sets up every slider and the operation combo box, then shows
 * the dialog modally. UpdateImage builds a weighted process list from the current slider values
 * and hands it to RunProcesses, which runs the stages in order and folds their progress into one
 * bar. The stages share two pieces of state. _localContrastOp.SrcBitmap marks whether DstBitmap
 * already holds output, and a local change flag tells each later stage to call SourceChanged when
 * an earlier stage's input changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using IxriVia.ImageProcessing.Operations;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Forms;
using IxriVia.Mathematics.LinearAlgebra;
using IxriVia.Mathematics;
using IxriVia.Utilities.GUI;

namespace ImageAnalyzerPlugins
{
    /// <summary>
    /// Trackbar dialog for the local contrast pipeline, which also serves as the plugin's
    /// IBitmapOperationGUI entry point through Execute.
    /// </summary>
    class IncreaseLocalContrastOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
    {
        /// <summary>
        /// Indices into Params, one per slider, read from the base class's FirstParamValue and
        /// NextParamValue; field initializers run in declaration order.
        /// </summary>
        readonly int _filterSizeParam = FirstParamValue;
        readonly int _maxContrastParam = NextParamValue;
        readonly int _outlierReductionFilterParam = NextParamValue;
        readonly int _edgeDetectionParam = NextParamValue;
        readonly int _gammaAdjustParam = NextParamValue;
        readonly int _extraContrastParam = NextParamValue;
        readonly int _colorSaturationParam = NextParamValue;
        readonly int _thresholdParam = NextParamValue;
        readonly int _alphaParam = NextParamValue;
        readonly int _betaParam = NextParamValue;
        readonly int _minLevelParam = NextParamValue;
        readonly int _maxLevelParam = NextParamValue;
        readonly int _shadowGammaParam = NextParamValue;
        readonly int _highlightGammaParam = NextParamValue;
        readonly int _whiteBalanceAdjustParam = NextParamValue;
        readonly int _colorTemperatureParam = NextParamValue;
        readonly int _weightRedParam = NextParamValue;
        readonly int _weightGreenParam = NextParamValue;
        readonly int _weightBlueParam = NextParamValue;
        readonly int _luminanceNoiseFilterParam = NextParamValue;
        readonly int _chrominanceNoiseFilterParam = NextParamValue;
        readonly int _noiseFilterSizeParam = NextParamValue;
        readonly int _sharpenFilterStrengthParam = NextParamValue;
        readonly int _sharpenNoiseThresholdParam = NextParamValue;
        readonly int _sharpenFilterSizeParam = NextParamValue;
        /// <summary>
        /// Operation instances are kept across UpdateImage calls so that SourceChanged can be
        /// called on them when an earlier stage changed; the sharpen operation is the exception and
        /// is created anew on each update.
        /// </summary>
        LaplacianFilterOperation _toneMapOp = new LaplacianFilterOperation();
        WhiteBalanceOperation _whiteBalanceOp = new WhiteBalanceOperation();
        IncreaseLocalContrastOperation _localContrastOp = new IncreaseLocalContrastOperation();
        SaturationOperation _saturationOp = new SaturationOperation();
        ColorTemperatureOperation _colorTemperatureOp = new ColorTemperatureOperation();
        AdaptiveGaussFilterOperation _noiseFilterOp = new AdaptiveGaussFilterOperation();
        /// <summary>
        /// Gamma of the image passed to Execute, kept so that HandleResetButtonClick can put it
        /// back into the gamma slider.
        /// </summary>
        double _srcGamma;

        /// <summary>
        /// Groups all 25 sliders into four tabs, with each slider on exactly one tab. SetOperation
        /// depends on this order: it reads tabs 1 to 3 by index. Execute also removes tab page 3,
        /// the white balance tab, for images with fewer than three planes.
        /// </summary>
        protected override KeyValuePair<string, int[]>[] ParamTabs()
        {
            int[] exposure =
                {
                    _filterSizeParam,
                    _maxContrastParam,
                    _extraContrastParam,
                    _outlierReductionFilterParam,
                    _gammaAdjustParam,
                    _edgeDetectionParam,
                    _colorSaturationParam,
                };
            // Shadow and highlight gamma sit on this tab, but UpdateImage passes them to the local
            // contrast operation, not to the tone mapping operation.
            int[] toneMapping =
                { 
                    _thresholdParam,
                    _alphaParam,
                    _betaParam,
                    _minLevelParam,
                    _maxLevelParam,
                    _shadowGammaParam,
                    _highlightGammaParam 
                };
            int[] noise =
                {
                    _luminanceNoiseFilterParam, 
                    _chrominanceNoiseFilterParam, 
                    _noiseFilterSizeParam, 
                    _sharpenFilterStrengthParam,
                    _sharpenNoiseThresholdParam,
                    _sharpenFilterSizeParam, 
                };
            // The channel weight sliders sit on this tab, but UpdateImage passes them to the
            // saturation operation.
            int[] whiteBalance =
                { 
                    _whiteBalanceAdjustParam, 
                    _colorTemperatureParam,
                    _weightRedParam, 
                    _weightGreenParam, 
                    _weightBlueParam 
                };
            return new[]
                {
                    new KeyValuePair<string, int[]>("Exposure", exposure),
                    new KeyValuePair<string, int[]>("Tone mapping", toneMapping),
                    new KeyValuePair<string, int[]>("Noise and details", noise), 
                    new KeyValuePair<string, int[]>("White balance", whiteBalance), 
                };
        }

        /// <summary>
        /// Chooses the IncreaseLocalContrastOperation.OperationType; Execute creates it and
        /// SetOperation handles its changes.
        /// </summary>
        ComboBox _operationCombo;

        /// <summary>
        /// One queued pipeline stage: a body that receives a progress reporter, plus its share of
        /// the overall progress bar.
        /// </summary>
        class Process
        {
            /// <summary>
            /// Takes a callback that expects the stage's own progress; RunProcesses scales that
            /// progress into the overall range.
            /// </summary>
            public Action<Action<float>> Body;
            /// <summary>
            /// Relative cost of the stage; only its ratio to the sum of all weights matters.
            /// </summary>
            public float Weight;
        }
        /// <summary>
        /// Rebuilt from scratch on every UpdateImage call and run in insertion order, which is the
        /// pipeline order.
        /// </summary>
        List<Process> _processList = new List<Process>();

        void AddProcess(Action<Action<float>> process, float weight)
        {
            _processList.Add(new Process { Body = process, Weight = weight });
        }

        /// <summary>
        /// Runs the queued stages one after another and maps each stage's progress into its slice
        /// of the overall bar.
        /// </summary>
        void RunProcesses()
        {
            // Never zero in practice, because UpdateImage always queues the local contrast stage
            // with weight 6.
            var total = _processList.Sum(p => p.Weight);
            float totalProgress = 0;
            foreach (var p in _processList)
            {
                // Worked example: tone mapping (50) plus local contrast (6) gives a total of 56.
                // The first stage gets 50/56 ≈ 0.893 of the bar, so its local progress of 50 shows
                // as 44.6.
                var localScale = p.Weight / total;
                // The lambda captures totalProgress as a variable. During a body it holds the sum
                // of the earlier slices, so the second stage in the example above reports 89.3
                // plus its scaled progress.
                p.Body(localProgress => ShowProgress(totalProgress + localProgress * localScale));
                // Bodies that never call the callback (white balance, color temperature,
                // saturation, sharpen) still move the bar here, in one jump once they finish.
                totalProgress += 100 * localScale;
                ShowProgress(totalProgress);
            }
        }

        /// <summary>
        /// Rebuilds and runs the whole pipeline from the current slider values. Each stage after
        /// the first reads DstBitmap as the previous stage left it.
        /// </summary>
        protected override void UpdateImage()
        {
            if (AMP.Status == AMPStatus.Disabled) AMP.Status = AMPStatus.Enabled;
            base.UpdateImage();

            ShowProgress(0);
            _processList.Clear();
            // Becomes true once any parameter feeding an earlier stage has changed. Each later
            // stage that runs then calls SourceChanged before it applies.
            var calcPlanesChanged = false;

            // Tone mapping runs only when detail handling or tone manipulation differs from 1. At
            // exactly 1 for both, the stage is skipped entirely.
            if (Params[_alphaParam].Value != 1 || Params[_betaParam].Value != 1)
            {
                _toneMapOp.SrcBitmap = SrcBitmap;
                _toneMapOp.DstBitmap = DstBitmap;
                _toneMapOp.Threshold = Params[_thresholdParam].Value;
                _toneMapOp.Alpha = Params[_alphaParam].Value;
                _toneMapOp.Beta = Params[_betaParam].Value;
                _toneMapOp.MinLevel = Params[_minLevelParam].IntValue;
                _toneMapOp.MaxLevel = Params[_maxLevelParam].IntValue;
                // Maximum contrast ranges from 0 to 100, so the size becomes NaN only at exactly
                // 100 and is 0 otherwise.
                _toneMapOp.OutlierReductionFilterSize = Params[_maxContrastParam].Value < 100 ? 0 : float.NaN;
                AddProcess(localProgress =>
                    {
                        _toneMapOp.ProgressCallback = localProgress;
                        _toneMapOp.Apply();
                    }, 50);
                // A null source tells the following stages that DstBitmap already holds output, so
                // they take that as their input.
                _localContrastOp.SrcBitmap = null;
                // Maximum contrast is included because it feeds OutlierReductionFilterSize above.
                calcPlanesChanged = calcPlanesChanged ||
                    Params[_thresholdParam].Changed ||
                    Params[_alphaParam].Changed ||
                    Params[_betaParam].Changed ||
                    Params[_minLevelParam].Changed ||
                    Params[_maxLevelParam].Changed ||
                    Params[_maxContrastParam].Changed;
            }
            else
            {
                // No tone mapping, so the first stage that runs takes the original SrcBitmap as
                // its source.
                _localContrastOp.SrcBitmap = SrcBitmap;
                // A change to alpha or beta here means tone mapping may just have been switched
                // off, so later stages still see new input.
                calcPlanesChanged = calcPlanesChanged ||
                    Params[_alphaParam].Changed ||
                    Params[_betaParam].Changed;
             }

            #region Adjust White Balance

            // Needs a positive amount and an enabled slider. The slider is only enabled when a
            // non-empty selection mask exists and maximum contrast is enabled.
            if (Params[_whiteBalanceAdjustParam].Value > 0 && Params[_whiteBalanceAdjustParam].Enabled)
            {
                if (calcPlanesChanged) _whiteBalanceOp.SourceChanged();
                // Takes SrcBitmap when no earlier stage ran, and null when tone mapping already
                // wrote to DstBitmap.
                _whiteBalanceOp.SrcBitmap = _localContrastOp.SrcBitmap;
                _whiteBalanceOp.DstBitmap = DstBitmap;
                _whiteBalanceOp.Amount = Params[_whiteBalanceAdjustParam].Value;
                AddProcess(localProgress =>
                {
                    // Evaluated when the stage runs. If the input is DstBitmap (source null), the
                    // break-off is 0.75 times the largest value across its planes; otherwise it is
                    // the fixed 0.75.
                    _whiteBalanceOp.BreakOff = _whiteBalanceOp.SrcBitmap == null
                        ? _whiteBalanceOp.DstBitmap.Planes.Max(p => p.Max()) * 0.75f
                        : 0.75f;
                    _whiteBalanceOp.Apply();
                }, 2);
                // From here on, later stages read from DstBitmap.
                _localContrastOp.SrcBitmap = null;
            }
            // This sits outside the if, so moving the slider to or from 0 also counts as a change
            // for later stages.
            calcPlanesChanged = calcPlanesChanged || Params[_whiteBalanceAdjustParam].Changed;
            #endregion

            #region Adjust Color Temperature

            // 6550 is the default set in Execute, so the stage is only queued once the user moves
            // the slider off its default.
            if (Params[_colorTemperatureParam].Value != 6550)
            {
                if (calcPlanesChanged) _colorTemperatureOp.SourceChanged();
                _colorTemperatureOp.SrcBitmap = _localContrastOp.SrcBitmap;
                _colorTemperatureOp.DstBitmap = DstBitmap;
                _colorTemperatureOp.ColorTemperature = Params[_colorTemperatureParam].Value;
                AddProcess(localProgress => _colorTemperatureOp.Apply(), 2);
                _localContrastOp.SrcBitmap = null;
            }
            calcPlanesChanged = calcPlanesChanged || Params[_colorTemperatureParam].Changed;
            #endregion

            #region IncreaseLocalContrast

            // This stage is always queued. Its source is still SrcBitmap only if none of tone
            // mapping, white balance or color temperature ran.
            if (calcPlanesChanged) _localContrastOp.SourceChanged();
            _localContrastOp.DstBitmap = DstBitmap;
            // The neighbourhood size is a percentage of the image diagonal. For a 3000×2000 image
            // the diagonal is √13,000,000 ≈ 3605.6, so a slider value of 50 gives about 1802.8.
            _localContrastOp.LocalMinMaxFilterSize = (float)
                (Math.Sqrt(
                    RealMath.Sqr(SrcBitmap.Width) +
                    RealMath.Sqr(SrcBitmap.Height)
                 ) * Params[_filterSizeParam].Value / 100);
            // Converts the 0 to 100 slider to 0 to 1; the default of 50 gives 0.5.
            _localContrastOp.MaxContrast = Params[_maxContrastParam].Value / 100;
            _localContrastOp.ExtraContrast = Params[_extraContrastParam].Value;
            _localContrastOp.Gamma = Params[_gammaAdjustParam].Value;
            _localContrastOp.GammaCorrectHighlight = Params[_highlightGammaParam].Value;
            _localContrastOp.GammaCorrectShadow = Params[_shadowGammaParam].Value;
            _localContrastOp.EdgeDetection = Params[_edgeDetectionParam].Value;
            _localContrastOp.OutlierReductionFilterSize = Params[_outlierReductionFilterParam].Value;
            AddProcess(localProgress =>
            {
                _localContrastOp.ProgressCallback = localProgress;
                _localContrastOp.Apply();
            }, 6);
            // Saturation and noise filtering come next, so every parameter set on this stage is
            // folded into the flag.
            calcPlanesChanged = calcPlanesChanged ||
                Params[_filterSizeParam].Changed ||
                Params[_maxContrastParam].Changed ||
                Params[_extraContrastParam].Changed ||
                Params[_gammaAdjustParam].Changed ||
                Params[_highlightGammaParam].Changed ||
                Params[_shadowGammaParam].Changed ||
                Params[_edgeDetectionParam].Changed ||
                Params[_outlierReductionFilterParam].Changed;
            #endregion

            #region Adjust Saturation

            // A saturation of 100 maps to a vibrance of 1, and the stage is skipped then.
            if (Params[_colorSaturationParam].Value != 100)
            {
                _saturationOp.DstBitmap = DstBitmap;
                if (calcPlanesChanged) _saturationOp.SourceChanged();
                // Saturation and each channel weight are divided by 100; Execute fills the weight
                // sliders with the operation's own weights times 100, so those defaults round-trip
                // exactly.
                _saturationOp.Vibrance = Params[_colorSaturationParam].Value / 100;
                _saturationOp.WeightR = Params[_weightRedParam].Value / 100;
                _saturationOp.WeightG = Params[_weightGreenParam].Value / 100;
                _saturationOp.WeightB = Params[_weightBlueParam].Value / 100;
                AddProcess(localProgress => _saturationOp.Apply(), 2);
                // Channel weight changes only propagate while this stage actually runs.
                calcPlanesChanged = calcPlanesChanged ||
                    Params[_colorSaturationParam].Changed ||
                    Params[_weightRedParam].Changed ||
                    Params[_weightGreenParam].Changed ||
                    Params[_weightBlueParam].Changed;
            }
            // Covers moving the slider to or from 100, which adds or removes the stage.
            calcPlanesChanged = calcPlanesChanged || Params[_colorSaturationParam].Changed;

            #endregion
            #region Noise filter

            // The noise stage is queued when either strength is positive. Its parameters are not
            // folded into the change flag, because the sharpen stage after it is created anew each
            // time.
            if (Params[_luminanceNoiseFilterParam].Value > 0 || Params[_chrominanceNoiseFilterParam].Value > 0)
            {
                if (calcPlanesChanged) _noiseFilterOp.SourceChanged();
                _noiseFilterOp.DstBitmap = DstBitmap;
                _noiseFilterOp.WindowSize = Params[_noiseFilterSizeParam].IntValue;
                _noiseFilterOp.LuminanceSmoothStrength = Params[_luminanceNoiseFilterParam].Value;
                // Chrominance smoothing is never weaker than luminance smoothing. For example,
                // luminance 20 with chrominance 5 still smooths chrominance at 20.
                _noiseFilterOp.ChrominanceSmoothStrength = Math.Max(
                    Params[_luminanceNoiseFilterParam].Value,
                    Params[_chrominanceNoiseFilterParam].Value);

                AddProcess(localProgress =>
                    {
                        // Checked when the stage runs, after all earlier stages have written
                        // DstBitmap, so the filter always sees a bitmap with gamma 1.
                        if (_noiseFilterOp.DstBitmap.Gamma != 1) _noiseFilterOp.DstBitmap.SetGamma(1, true);
                        _noiseFilterOp.ProgressCallback = localProgress;
                        _noiseFilterOp.Apply();
                    }, 10);
            }

            #endregion
            #region Sharpen

            if (Params[_sharpenFilterStrengthParam].Value > 0)
            {
                // Created anew on every update, so it needs no SourceChanged call.
                var iirSharpenOp = new IIRSharpenOperation();
                iirSharpenOp.DstBitmap = DstBitmap; 
                iirSharpenOp.FilterStrength = Params[_sharpenFilterStrengthParam].Value;
                iirSharpenOp.FilterSize = Params[_sharpenFilterSizeParam].Value;
                // The threshold slider runs from 0 to 15, so the threshold passed on runs from 0
                // to 0.15.
                iirSharpenOp.Threshold = Params[_sharpenNoiseThresholdParam].Value * 0.01f;
                AddProcess(localProgress => iirSharpenOp.Apply(), 5);
            }

            #endregion
            // Nothing is applied before this point; the blocks above only configure the operations
            // and queue lambdas.
            RunProcesses();
            GPUTagVisible = AMP.Status == AMPStatus.Disabled;
        }

        /// <summary>
        /// Enables or disables sliders to suit the chosen operation type. Every slider on tabs 1 to
        /// 3 (tone mapping, noise, white balance) follows the maximum contrast slider's state; the
        /// white balance slider also needs a selection mask.
        /// </summary>
        protected void SetOperation(object sender, EventArgs e)
        {
            // Raises InvalidCastException if the selected item is not a ComboBoxItem of
            // OperationType. Execute only adds such items.
            _localContrastOp.Operation = ((ComboBoxItem<IncreaseLocalContrastOperation.OperationType>)_operationCombo.SelectedItem).Value;
            Params[_filterSizeParam].Enabled = true;
            // Only six types are offered in the combo. Of those, Local min and Local max leave
            // maximum contrast disabled, and through it every slider tied to it below.
            Params[_maxContrastParam].Enabled =
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.IIRIncreaseLocalContrast ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.RGB_Vertical ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.Gray ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.HorizontalGradient ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.Gray_Vertical ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.AutoVerticalGradient;
            Params[_edgeDetectionParam].Enabled =
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.IIRIncreaseLocalContrast ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.Gray ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.IIRMax ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.IIRMin;
            Params[_outlierReductionFilterParam].Enabled =
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.IIRIncreaseLocalContrast ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.RGB_Vertical ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.HorizontalGradient ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.AutoVerticalGradient ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.IIRMin ||
                _localContrastOp.Operation == IncreaseLocalContrastOperation.OperationType.IIRMax;

            // Every slider on the Exposure tab except filter size, edge detection and outlier
            // reduction follows maximum contrast.
            Params[_shadowGammaParam].Enabled = Params[_maxContrastParam].Enabled;
            Params[_highlightGammaParam].Enabled = Params[_maxContrastParam].Enabled;
            Params[_extraContrastParam].Enabled = Params[_maxContrastParam].Enabled;
            Params[_gammaAdjustParam].Enabled = Params[_maxContrastParam].Enabled;
            Params[_colorSaturationParam].Enabled = Params[_maxContrastParam].Enabled;
            // Tabs 1 to 3 are taken from ParamTabs by position. The list keeps four entries even
            // after Execute removes the white balance tab page, so index 3 stays valid.
            foreach (var paramIndex in ParamTabs()[1].Value)
                Params[paramIndex].Enabled = Params[_maxContrastParam].Enabled;
            foreach (var paramIndex in ParamTabs()[2].Value)
                Params[paramIndex].Enabled = Params[_maxContrastParam].Enabled;
            foreach (var paramIndex in ParamTabs()[3].Value)
                Params[paramIndex].Enabled = Params[_maxContrastParam].Enabled;
            // Must come after the loop over tab 3, which would otherwise enable the white balance
            // slider without regard to the selection mask.
            Params[_whiteBalanceAdjustParam].Enabled = Params[_maxContrastParam].Enabled && _whiteBalanceOp.SelectionMask != null;
        }

        /// <summary>
        /// Restores the gamma slider to the image's own gamma once the base reset has run.
        /// </summary>
        protected override void HandleResetButtonClick(object sender, EventArgs e)
        {
            base.HandleResetButtonClick(sender, e);
            Params[_gammaAdjustParam].Value = (float)_srcGamma;
        }

        #region IBitmapOperationGUI Members


        /// <summary>
        /// Configures every slider, then shows the dialog. The result is true only when the dialog
        /// closes with OK.
        /// </summary>
        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            Text = "Increase local contrast";

            // Min and Max are set apart from TrackBarMin and TrackBarMax; here the trackbar spans
            // 1 to 200 while the limits run from 0.1 to 2000.
            var p = Params[_filterSizeParam];
            p.Label.Text = "Contrast neighbourhood size: (Decrease to localize histogram stretch)";
            p.Min = 0.1f;
            p.Max = 2000;
            p.TrackBarMin = 1;
            p.TrackBarMax = 200;
            p.TrackBarStep = 10;
            p.Format = "0.0";
            p.Value = 50;

            p = Params[_maxContrastParam];
            p.Label.Text = "Maximum contrast:";
            p.Min = 0;
            p.Max = 100;
            p.TrackBarStep = 10;
            p.Format = "0.0";
            p.Value = 50;

            p = Params[_extraContrastParam];
            p.Label.Text = "Extra contrast:";
            p.Min = -1;
            p.Max = 2;
            p.TrackBarMin = 0;
            p.TrackBarMax = 0.5f;
            p.TrackBarStep = 0.02f;
            p.Format = "0.00";
            p.Value = 0;

            p = Params[_outlierReductionFilterParam];
            p.Label.Text = "Outlier reduction: (Increase to clip histogram):";
            p.Min = 0;
            p.Max = 2000;
            p.TrackBarMax = 50;
            p.TrackBarStep = 5;
            p.Format = "0.0";
            p.Value = 4;

            p = Params[_highlightGammaParam];
            p.Label.Text = "Highlight gamma correction:";
            p.Min = 0;
            p.Max = 0.4f;
            p.TrackBarStep = 0.05f;
            p.Format = "0.00";
            p.Value = 0;

            p = Params[_shadowGammaParam];
            p.Label.Text = "Shadow gamma correction:";
            p.Min = 0;
            p.Max = 0.4f;
            p.TrackBarStep = 0.05f;
            p.Format = "0.00";
            p.Value = 0;

            p = Params[_gammaAdjustParam];
            p.Label.Text = "Image gamma:";
            p.Min = 0.2f;
            p.Max = 4;
            p.TrackBarStep = 1;
            p.Format = "0.00";
            p.Value = 1;
            // The gamma slider starts at 1 and is then overwritten with the gamma of the image
            // being edited.
            _srcGamma = imageChild.ChildBitmap.Gamma;
            p.Value = (float)_srcGamma;

            p = Params[_edgeDetectionParam];
            p.Label.Text = "Edge detection:";
            p.Min = 0;
            p.Max = 1000;
            p.TrackBarStep = 100;
            p.Format = "0.0";
            p.Value = 0;

            p = Params[_colorSaturationParam];
            p.Label.Text = "Color saturation:";
            p.Min = 0;
            p.Max = 200;
            p.TrackBarStep = 10;
            p.Format = "0.0";
            p.Value = 100;

            p = Params[_thresholdParam];
            p.Label.Text = "Detail threshold:";
            p.Min = -10;
            p.Max = 10;
            p.TrackBarMin = -1;
            p.TrackBarMax = 2;
            p.TrackBarStep = 0.1f;
            p.Format = "0.00";
            p.Value = 0.2f;

            p = Params[_alphaParam];
            p.Label.Text = "Detail handling: (<1 to enhance, >1 to smooth)";
            p.Min = 0.00001f;
            p.Max = 100000;
            p.TrackBarMax = 4;
            p.TrackBarStep = 0.1f;
            p.Format = "0.00";
            p.Value = 1.0f;

            p = Params[_betaParam];
            p.Label.Text = "Tone manipulation: (<1 to compress dynamic range)";
            p.Min = 0;
            p.Max = 2;
            p.TrackBarStep = 0.1f;
            p.Format = "0.00";
            p.Value = 1.0f;

            // Both band pass sliders span 0 to GetMaxLevels minus 2. If GetMaxLevels returns 10,
            // the range is 0 to 8, with defaults 0 and 8.
            var levels = LaplacianFilterOperation.GetMaxLevels(imageChild.ChildBitmap[0]) - 2;

            p = Params[_minLevelParam];
            p.Label.Text = "Band pass min level: (Lower levels represent fine details)";
            p.Min = 0;
            p.Max = levels;
            p.TrackBarStep = 10;
            p.Format = "0";
            p.Value = 0;

            p = Params[_maxLevelParam];
            p.Label.Text = "Band pass max level: (Higher levels represent larger features)";
            p.Min = 0;
            p.Max = levels;
            p.TrackBarStep = 10;
            p.Format = "0";
            p.Value = levels;

            _operationCombo = AddComboBox("Operation:", null);
            _operationCombo.Items.Add(new ComboBoxItem<IncreaseLocalContrastOperation.OperationType>("Increase local contrast (RGB)", IncreaseLocalContrastOperation.OperationType.IIRIncreaseLocalContrast));
            _operationCombo.Items.Add(new ComboBoxItem<IncreaseLocalContrastOperation.OperationType>("Increase local contrast vertical (RGB)", IncreaseLocalContrastOperation.OperationType.RGB_Vertical));
            _operationCombo.Items.Add(new ComboBoxItem<IncreaseLocalContrastOperation.OperationType>("Increase local contrast (gray)", IncreaseLocalContrastOperation.OperationType.Gray));
            _operationCombo.Items.Add(new ComboBoxItem<IncreaseLocalContrastOperation.OperationType>("Auto vertical gradient", IncreaseLocalContrastOperation.OperationType.AutoVerticalGradient));
            _operationCombo.Items.Add(new ComboBoxItem<IncreaseLocalContrastOperation.OperationType>("Local min", IncreaseLocalContrastOperation.OperationType.IIRMin));
            _operationCombo.Items.Add(new ComboBoxItem<IncreaseLocalContrastOperation.OperationType>("Local max", IncreaseLocalContrastOperation.OperationType.IIRMax));
            _operationCombo.SelectedIndexChanged += SetOperation;
            // Setting SelectedIndex from its initial -1 raises SelectedIndexChanged, so
            // SetOperation runs here. That happens before the noise, sharpen and white balance
            // sliders are configured and before the selection mask is read.
            _operationCombo.SelectedIndex = 0;

            #region Noise filter
            p = Params[_noiseFilterSizeParam];
            p.Label.Text = "Noise filter size:";
            p.Format = "0";
            p.Min = 3;
            p.Max = 15;
            p.TrackBarStep = 2;
            p.Value = 5;
            p = Params[_luminanceNoiseFilterParam];
            p.Label.Text = "Luminance noise filter strength:";
            p.Min = 0;
            p.Max = 50;
            p.TrackBarStep = 5;
            p.Value = 0;
            p = Params[_chrominanceNoiseFilterParam];
            p.Label.Text = "Chrominance noise filter strength:";
            p.Min = 0;
            p.Max = 50;
            p.TrackBarStep = 5;
            p.Value = 0;
            #endregion

            #region Sharpen
            p = Params[_sharpenFilterStrengthParam];
            p.Label.Text = "Sharpen filter strength:";
            p.Min = 0;
            p.Max = 15;
            p.TrackBarStep = 1;
            p.Value = 0;
            p = Params[_sharpenFilterSizeParam];
            p.Label.Text = "Sharpen filter size:";
            p.Min = 0.1f;
            p.Max = 15;
            p.TrackBarStep = 1;
            p.Value = 4;
            p = Params[_sharpenNoiseThresholdParam];
            p.Label.Text = "Sharpen noise threshold:";
            p.Min = 0;
            p.Max = 15;
            p.TrackBarStep = 1;
            p.Value = 1;
            #endregion

            if (imageChild.ChildBitmap.PlaneCount < 3)
            {
                _tabControl.TabPages.RemoveAt(3);
            }
            else
            {
                // The cast requires the concrete AnalyzerImageChild type; any other
                // IAnalyzerImageChild raises InvalidCastException.
                _whiteBalanceOp.SelectionMask = ((AnalyzerImageChild) imageChild).GetMask(null);
                // A mask whose largest value is 0 selects nothing and is treated the same as no
                // mask.
                if (_whiteBalanceOp.SelectionMask != null && _whiteBalanceOp.SelectionMask.Max() == 0)
                    _whiteBalanceOp.SelectionMask = null;
            }
            p = Params[_whiteBalanceAdjustParam];
            p.Label.Text = "Adjust white balance from selection:";
            p.Min = 0;
            p.Max = 1;
            p.Format = "0.00";
            p.TrackBarStep = 1f;
            p.Value = 0;
            var toolTip = new ToolTip();
            toolTip.SetToolTip(p.TrackBar, "Adjust white balance based on a selection in a white area");
            // Sets the slider again because SetOperation ran before the mask was known. Operation
            // type 0 enables maximum contrast, so the mask alone decides here.
            p.Enabled = _whiteBalanceOp.SelectionMask != null;

            p = Params[_colorTemperatureParam];
            p.Label.Text = "Color temperature (K):";
            p.Min = 1000f;
            p.Max = 40000f;
            p.Format = "0";
            p.TrackBarMin = 4000f;
            p.TrackBarMax = 10000f;
            p.TrackBarStep = 1000f;
            // Must match the 6550 that UpdateImage checks to skip the color temperature stage.
            p.Value = 6550;

            p = Params[_weightRedParam];
            p.Label.Text = "Red channel weight:";
            p.Min = 0;
            p.Max = 100;
            p.Format = "0.0";
            p.TrackBarStep = 25f;
            p.Value = _saturationOp.WeightR * 100f;
            p = Params[_weightGreenParam];
            p.Label.Text = "Green channel weight:";
            p.Min = 0;
            p.Max = 100;
            p.Format = "0.0";
            p.TrackBarStep = 25f;
            p.Value = _saturationOp.WeightG * 100f;
            p = Params[_weightBlueParam];
            p.Label.Text = "Blue channel weight:";
            p.Min = 0;
            p.Max = 100;
            p.Format = "0.0";
            p.TrackBarStep = 25f;
            p.Value = _saturationOp.WeightB * 100f;
            // Set only once every slider is configured, right before the modal dialog opens.
            ImageChild = imageChild;
            return ShowDialog() == DialogResult.OK;
        }

        #endregion
    }
}
