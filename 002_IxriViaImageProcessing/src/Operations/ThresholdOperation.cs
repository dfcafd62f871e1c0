using System.Drawing.Imaging;

namespace IxriVia.ImageProcessing.Operations
{
	public class ThresholdOperation : InPlaceBitmapOperation
	{
		public float Threshold;
	}
}
