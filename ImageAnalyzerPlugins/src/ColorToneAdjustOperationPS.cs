/*
 * Color tone dialog with a preview whose zoom is doubled once, on the first layout, by a handler
 * that detaches itself.
 */
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.Operations;
using IxriVia.Utilities;
using System.Windows.Forms;

namespace ImageAnalyzerPlugins
{
    class ColorToneAdjustOperationPS : ColorToneAdjustOperationGUI
    {
        public ColorToneAdjustOperationPS()
        {
            ShowPreviewPanel();

            LayoutEventHandler handleLayout = null;
            handleLayout = (s, e) =>
            {
                this.Layout -= handleLayout;
                Preview.Zoom *= 2;
            };
            this.Layout += handleLayout;
        }
    }
}
