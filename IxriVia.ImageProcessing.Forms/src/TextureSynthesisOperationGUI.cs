/*
 * Trackbar dialog that configures and runs a patch-match texture synthesis and shows its progress
 * in the image window. Execute wires the operation's callbacks, converts the image to linear
 * gamma, replaces the original-image button with a Preview button and sets each trackbar's range
 * and default from the operation before showing the form. The update timer gets an interval of
 * Int32.MaxValue, and Preview, or OK while the timer is enabled, calls UpdatePreview directly.
 * UpdateImage copies the trackbar values into the operation and applies it to DstBitmap.
 */
using System;
using IxriVia.ImageProcessing.Operations;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Forms
{
	/// <summary>
	/// Interface for synthesising textures from an example texture (i.e. a texture is extended to arbitrary size)
	/// </summary>
	public class TextureSynthesisOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
	{
		public TextureSynthesisOperationGUI()
		{
			AllowBackgroundBitmapUpdates = true;
		}

		protected override int ParamCount()
		{
			return _paramCount;
		}

		protected override bool InPlaceOperation()
		{
			// True while _op holds the instance it was initialised with.
			return _op != null;
		}

		protected override void UpdateImage()
		{
			base.UpdateImage();

			_op.ScaleLevels = Params[_pyramidLevelsParam].IntValue;
			_op.PatchMatchIterations = Params[_numIterationsParam].IntValue;
			_op.PatchSize = Params[_patchSizeParam].IntValue;
			_op.SearchRadius = Params[_searchDistanceParam].IntValue;
			// The default of 1000 is above 999.9 and sets MinContrast to 1; any lower value sets
			// 0.5.
			_op.MinContrast = (Params[_filterSizeParam].Value > 999.9) ? 1f : 0.5f; // Set minimal contrast 0.5 to avoid outputting too many (almost) identical patches
			// E.g. a 3000 x 4000 image has a 5000-pixel diagonal, so a value of 10 gives a
			// 500-pixel filter.
			_op.LocalMinMaxFilterSize = (float) (Math.Sqrt(RealMath.Sqr((float) SrcBitmap.Width) + RealMath.Sqr((float) SrcBitmap.Height)) * Params[_filterSizeParam].Value / 100.0); // Filter size as percentage of image diagonal.
			_op.DstBitmap = DstBitmap;
			_op.Apply();
		}

		public virtual bool Execute(IAnalyzerImageChild imageChild)
		{
			_op.ProgressCallback = ShowProgress;
			// Redraw requests from the operation are queued onto the UI thread with BeginInvoke.
			_op.UpdateCallback = () =>
			{
				BeginInvoke(new Action(() =>
				{
					imageChild.InvalidateDisplayBitmap();
				}));
			};

			// The image is converted to linear gamma before any synthesis runs on it.
			if (imageChild.ChildBitmap.Gamma != 1f)
			{
				imageChild.ChildBitmap.SetGamma(1f, true);
			}

			_updateTimer.Interval = Int32.MaxValue;
			_originalButton.Text = "&Preview";
			// The press-and-hold handlers that showed the original are detached and a click now
			// triggers a preview.
			_originalButton.Click += HandlePreviewButtonClick;
			_originalButton.KeyDown -= HandleOriginalButtonKeyDown;
			_originalButton.MouseDown -= HandleOriginalButtonMouseDown;
			_originalButton.MouseUp -= HandleOriginalButtonMouseUp;

			Text = "Texture synthesis";
			Params[_pyramidLevelsParam].Label.Text = "Gaussian pyramid levels:";
			Params[_pyramidLevelsParam].Format = "0";
			Params[_pyramidLevelsParam].Min = 1;
			Params[_pyramidLevelsParam].Max = 10;
			Params[_pyramidLevelsParam].Value = _op.ScaleLevels;
			Params[_pyramidLevelsParam].TrackBarStep = 1;
			Params[_numIterationsParam].Label.Text = "Number of iterations:";
			Params[_numIterationsParam].Format = "0";
			Params[_numIterationsParam].Min = 0;
			Params[_numIterationsParam].Max = 1000;
			Params[_numIterationsParam].TrackBarMax = 50;
			Params[_numIterationsParam].TrackBarStep = 5;
			Params[_numIterationsParam].Value = _op.PatchMatchIterations;
			Params[_patchSizeParam].Label.Text = "Texel size:";
			Params[_patchSizeParam].Format = "0";
			Params[_patchSizeParam].Min = 3;
			Params[_patchSizeParam].Max = 99;
			Params[_patchSizeParam].TrackBarMax = 55;
			Params[_patchSizeParam].TrackBarStep = 2;
			Params[_patchSizeParam].Value = _op.PatchSize;
			Params[_searchDistanceParam].Label.Text = "Search distance:";
			Params[_searchDistanceParam].Format = "0";
			Params[_searchDistanceParam].Min = 15;
			Params[_searchDistanceParam].Max = 10000;
			Params[_searchDistanceParam].TrackBarMax = 1000;
			Params[_searchDistanceParam].TrackBarStep = 50;
			Params[_searchDistanceParam].Value = _op.SearchRadius;

			var filterSizeParam = Params[_filterSizeParam];
			filterSizeParam.Label.Text = "Contrast neighbourhood size:";
			filterSizeParam.TrackBarMin = 1;
			filterSizeParam.TrackBarMax = 1000;
			filterSizeParam.TrackBarStep = 100;
			// Starting at 1000 keeps MinContrast at 1 until the user lowers the value.
			filterSizeParam.Value = 1000;

			ImageChild = imageChild;

			return (ShowDialog() == System.Windows.Forms.DialogResult.OK);
		}

		private void HandlePreviewButtonClick(object sender, EventArgs e)
		{
			UpdatePreview();
		}

		protected override void HandleResetButtonClick(object sender, EventArgs e)
		{
			if (SrcBitmap != null)
			{
				// Copies the source back into the destination and redraws before the base reset.
				DstBitmap.Assign(SrcBitmap);
				ImageChild.InvalidateDisplayBitmap();
			}
			base.HandleResetButtonClick(sender, e);
		}

		protected override void HandleOkButtonClick(object sender, EventArgs e)
		{
			// Pending changes are synthesised before closing, since the timer's interval is
			// Int32.MaxValue.
			if (_updateTimer.Enabled)
			{
				UpdatePreview();
			}
			base.HandleOkButtonClick(sender, e);
		}

		/// <summary>
		/// Field initializers run in textual order, so this order sets each parameter's index;
		/// _paramCount, declared last, is what ParamCount reports.
		/// </summary>
		protected readonly int _pyramidLevelsParam = FirstParamValue;
		protected readonly int _filterSizeParam = NextParamValue;
		protected readonly int _numIterationsParam = NextParamValue;
		protected readonly int _patchSizeParam = NextParamValue;
		protected readonly int _searchDistanceParam = NextParamValue;
		protected readonly int _paramCount = NextParamValue;

		protected TextureSynthesisPatchMatchOperation _op = new TextureSynthesisPatchMatchOperation();
	}
}
