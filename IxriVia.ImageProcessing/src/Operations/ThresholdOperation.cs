using System.Drawing.Imaging;

namespace IxriVia.ImageProcessing.Operations
{
	public class ThresholdOperation : InPlaceBitmapOperation
	{
		public float Threshold;

		/// <summary>
		/// Pixels at or above Threshold become 1, the others 0.
		/// </summary>
		protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
		{
			dstPlane.ProcessElementWise(v => v >= Threshold ? 1 : 0);
		}
	}
}
