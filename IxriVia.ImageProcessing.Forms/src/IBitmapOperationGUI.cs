/*
 * Shows an operation dialog for an image child, reporting acceptance.
 */
using IxriVia.ImageProcessing;

namespace IxriVia.ImageProcessing.Forms
{
	public interface IBitmapOperationGUI
	{
		bool Execute(IAnalyzerImageChild imageChild);
	}
}
