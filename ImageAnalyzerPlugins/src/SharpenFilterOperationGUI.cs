/*
 * Lets the user pick one of six sharpening operations from a combo box and tune it with three
 * shared trackbar parameters in a modal dialog. Execute sets the parameter ranges, fills the combo
 * and selects the first entry. SetOperation runs on every selection change, swaps in a new
 * operation object and relabels the parameters. UpdateImage casts the current operation to its
 * concrete type, copies the parameter values that type uses, applies it, and shows a GPU tag when
 * AMP reports Enabled afterwards.
 */
using System;
using System.Windows.Forms;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using IxriVia.ImageProcessing.Forms;

namespace ImageAnalyzerPlugins
{
    internal class SharpenFilterOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
    {
        /// <summary>
        /// SetOperation replaces this with a fresh instance on every selection, and UpdateImage
        /// dereferences it, so it must be set before the first update.
        /// </summary>
        private BitmapOperation _operation;
        private ComboBox _combo;

        protected override int ParamCount()
        {
            return 3 ;
        }
 
        /// <summary>
        /// Maps the combo index to an operation and relabels the three shared parameters to match
        /// that operation. The cases must stay in the same order as the items added in Execute.
        /// </summary>
        protected void SetOperation( object sender, EventArgs e)
        {
            // An index outside 0..5 matches no case and leaves _operation and the labels as they
            // were.
            switch (_combo.SelectedIndex)
            {
                case 0:
                    _operation = new WarpSharpFilterOperation();
                    Params[0].Label.Text = "Displacement scaling:";
                    Params[1].Label.Text = "Edge map smoothing:";
                    Params[2].Label.Text = "Displacement limit:";
                    break;
                case 1:
                    _operation = new IIRSharpenOperation();
                    Params[0].Label.Text = "Filter strength:";
                    Params[1].Label.Text = "Highpass filter size:";
                    Params[2].Label.Text = "Noise threshold";
                    break;

                case 2:
                    _operation = new LimitSharpenFIRFilterOperation();
                    Params[0].Label.Text = "Filter strength:";
                    Params[1].Label.Text = "Iterations:";
                    Params[2].Label.Text = "";
                    break;
                case 3:
                    _operation = new LimitSharpenIIRFilterOperation();
                    Params[0].Label.Text = "Filter strength:";
                    Params[1].Label.Text = "Highpass filter size:";
                    Params[2].Label.Text = "Min/max filter size";
                    break;
                case 4:
                    _operation = new SharpenSmoothFilter();
                    Params[0].Label.Text = "Sharpen filter strength:";
                    Params[1].Label.Text = "Sharpen filter size:";
                    Params[2].Label.Text = "Smooth filter size:";
                    break;
                case 5:
                    _operation = new XSharpenFilterOperation();
                    Params[0].Label.Text = "Filter strength:";
                    Params[1].Label.Text = "Iterations:";
                    Params[2].Label.Text = "";
                    break;
            }
            // Operations that leave the third label empty (Limit sharpen FIR and X sharpen) get
            // the third parameter disabled, and UpdateImage does not read Params[2] for them
            // either.
            Params[2].Enabled = Params[2].Label.Text != "";
        }

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            Text = "Advanced sharpen";
            // All six operations share these ranges and defaults; only the labels change with the
            // selection.
            Params[0].Min = 0;
            Params[0].Max = 1000;
            Params[0].TrackBarMin = 0;
            Params[0].TrackBarMax = 15;
            Params[0].TrackBarStep = .5f;
            Params[0].Format = "0.00";
            Params[0].Value = 1;

            Params[1].Min = 0;
            Params[1].Max = 2000;
            Params[1].TrackBarMin = 0;
            Params[1].TrackBarMax = 10;
            Params[1].TrackBarStep = 1f;
            Params[1].Format = "0.00";
            Params[1].Value = 4;

            Params[2].Min = 0;
            Params[2].Max = 2000;
            Params[2].TrackBarMin = 0;
            Params[2].TrackBarMax = 10;
            Params[2].TrackBarStep = 1f;
            Params[2].Format = "0.00";
            Params[2].Value = 1;

            _combo = AddComboBox("Operation:", null);
            _combo.Items.Add("Warp sharpen");
            _combo.Items.Add("First order IIR");
            _combo.Items.Add("Limit sharpen FIR");
            _combo.Items.Add("Limit sharpen IIR");
            _combo.Items.Add("Sharpen/smooth");
            _combo.Items.Add("X sharpen");
            _combo.SelectedIndexChanged += new EventHandler(SetOperation);
            _combo.SelectedIndex = 0;
            // Calling SetOperation directly ensures _operation and the labels are set before
            // ShowDialog, whatever the change event did. A repeated call only creates another
            // instance.
            SetOperation(_combo, null);

            ImageChild = imageChild;
            return ShowDialog() == DialogResult.OK;
        }

        protected override void UpdateImage()
        {
            base.UpdateImage();
            
            // An Enabled status left from a previous run is reset to Unknown, so the GPU tag below
            // reflects only this Apply.
            if (AMP.Status == AMPStatus.Enabled)
            {
                AMP.Status = AMPStatus.Unknown;
            }

            // Each type check below copies the parameters its class uses, and checks that don't
            // match the current operation are skipped.
            _operation.SrcBitmap = SrcBitmap;
            _operation.DstBitmap = DstBitmap;


            IIRSharpenOperation iirSharpenOp = _operation as IIRSharpenOperation;
            if (iirSharpenOp != null)
            {
                iirSharpenOp.FilterStrength = Params[0].Value;
                iirSharpenOp.FilterSize = Params[1].Value;
                // The value is scaled as a percentage: the default of 1 becomes a threshold of
                // 0.01, and 50 becomes 0.5.
                iirSharpenOp.Threshold = Params[2].Value * .01f;
            }


            WarpSharpFilterOperation warpSharpOp = _operation as WarpSharpFilterOperation;
            if (warpSharpOp != null)
            {
                warpSharpOp.DisplacementScale = Params[0].Value;
                warpSharpOp.EdgeMapSmoothing = Params[1].Value;
                warpSharpOp.MaxDisplacement = Params[2].Value;
            }

            LimitSharpenFIRFilterOperation limitSharpenFIROp = _operation as LimitSharpenFIRFilterOperation;
            if (limitSharpenFIROp != null)
            {
                limitSharpenFIROp.FilterStrength = Params[0].Value;
                // Iteration counts are integers, so the float value is rounded; the default of 4.0
                // gives 4 iterations.
                limitSharpenFIROp.Iterations = IxriVia.Mathematics.IntMath.Round(Params[1].Value);
            }

            LimitSharpenIIRFilterOperation limitSharpenIIROp = _operation as LimitSharpenIIRFilterOperation;
            if (limitSharpenIIROp != null)
            {
                limitSharpenIIROp.FilterStrength = Params[0].Value;
                limitSharpenIIROp.SharpenFilterSize = Params[1].Value;
                limitSharpenIIROp.MinMaxFilterSize = Params[2].Value;
            }

            SharpenSmoothFilter sharpenSmoothOp = _operation as SharpenSmoothFilter;
            if (sharpenSmoothOp != null)
            {
                sharpenSmoothOp.SharpenFilterStrength = Params[0].Value;
                sharpenSmoothOp.SharpenFilterSize = Params[1].Value;
                sharpenSmoothOp.SmoothFilterSize = Params[2].Value;
            }

            XSharpenFilterOperation xSharpenOp = _operation as XSharpenFilterOperation;
            if (xSharpenOp != null)
            {
                // X sharpen takes both strength and iterations as integers, so the 0.5 trackbar
                // steps of Params[0] are rounded away.
                xSharpenOp.FilterStrength = IxriVia.Mathematics.IntMath.Round(Params[0].Value);
                xSharpenOp.Iterations = IxriVia.Mathematics.IntMath.Round(Params[1].Value);
            }

            // Apply runs after base.UpdateImage and all the bitmap and parameter assignments, so
            // it works on the current bitmaps with the current values.
            _operation.Apply();
            // The GPU tag shows only when Apply left the status at Enabled.
            GPUTagVisible = AMP.Status == AMPStatus.Enabled;
        }
    }
}
