/*
 * Reuses the resize dialog for warp sharp resizing. The constructor hides the method selector and
 * its label, then moves the edge-sharpen controls up and shrinks the form to close the gap.
 */
using System.Windows.Forms;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.Operations;
using IxriVia.Utilities;

namespace ImageAnalyzerPlugins
{
    internal class WarpSharpResizeOperationGUI : BitmapResizeGUI, IBitmapOperationGUI
    {
        public WarpSharpResizeOperationGUI()
        {
            Text = "Warp sharp resize";
            _methodBox.Visible = false;
            _methodLabel.Visible = false;
            int margin = _methodBox.Height + 8;
            _edgeSharpenBox.Top -= margin;
            _edgeSharpenLabel.Top -= margin;
            Height -= margin;
            SetScale(200);
        }
    }
}
