/*
 * Exposes an image window's bitmap and a way to request redraw.
 */
using IxriVia.ImageProcessing;

namespace IxriVia.ImageProcessing.Forms
{
	public interface IAnalyzerImageChild
	{
		PlanarBitmap ChildBitmap { get; }

		void InvalidateDisplayBitmap();
	}
}
