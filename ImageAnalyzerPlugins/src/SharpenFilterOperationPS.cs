/*
 * Warp sharpen dialog with a preview. On its first layout only, it sets the title and doubles both
 * the form height and the preview zoom.
 */
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.Operations;
using System.Windows.Forms;

namespace ImageAnalyzerPlugins
{
    class SharpenFilterOperationPS : SharpenFilterOperationGUI
    {
        public SharpenFilterOperationPS()
        {
            ShowPreviewPanel();

            LayoutEventHandler handleLayout = null;
            handleLayout = (s, e) =>
            {
                this.Layout -= handleLayout;
                this.Text = "Warp sharpen";
                this.Height *= 2;
                Preview.Zoom *= 2;
            };
            this.Layout += handleLayout;
        }
    }
}
