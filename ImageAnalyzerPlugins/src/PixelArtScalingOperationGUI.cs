/*
 * Plugin dialogs that pass the host's current selection to resize, stretch and texture synthesis
 * operations. The pixel art resize dialog also offers an alpha source, either the selection mask
 * or an open single-plane image of the same size. After resizing, the chosen alpha is queued as a
 * new "Mask" child through CreateChild.
 */
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using IxriVia.ImageProcessing.Forms;
using IxriVia.Utilities;
using IxriVia.Mathematics.LinearAlgebra;
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace ImageAnalyzerPlugins
{
    class PixelArtScalingOperationGUI : BitmapResizeGUI, IBitmapOperationGUI
    {
        ComboBox _alphaPlaneBox;

        public PixelArtScalingOperationGUI()
        {
            this.Text = "Pixel art resize";

            // Unless a method index above 0 is already set, the xBR resize method is preselected.
            if(_methodIndex < 1)
            {
                _methodIndex = _methodBox.Items.Cast<ResizeOperationItem>().IndexOf(obj => obj.OperationType == typeof(XBRResizeWrapperOperation));
            }

            _edgeSharpenBox.Visible = false;
            // The edge sharpen row is reused: its label reads "Alpha:", and the new combo takes
            // the box's row at the method box's width.
            _edgeSharpenLabel.Text = "Alpha:";

            _alphaPlaneBox = new ComboBox();
            _alphaPlaneBox.Bounds = _methodBox.Bounds;
            _alphaPlaneBox.Top = _edgeSharpenBox.Top;
            _alphaPlaneBox.Parent = this;
            _alphaPlaneBox.DropDownStyle = ComboBoxStyle.DropDownList;

            SetScale(200);
        }

        public override bool Execute(IAnalyzerImageChild imageChild)
        {
            // Single-plane images are rejected, and the user is asked to convert to 24 bit first.
            if (imageChild.ChildBitmap.PlaneCount == 1)
                throw new InformationException("Image must be converted to 24 bit first");

            AnalyzerImageChild analyzerImageChild = (AnalyzerImageChild)imageChild;

            _alphaPlaneBox.Items.Clear();
            _alphaPlaneBox.Items.Add("<none>");
            _alphaPlaneBox.SelectedIndex = 0;
            _alphaPlaneBox.SelectedIndexChanged += (o, e) =>
            {
                if (_alphaPlaneBox.SelectedIndex == 0)
                    _selectionMask = null;
                else if (_alphaPlaneBox.SelectedItem is BitmapPlane)
                    _selectionMask = (BitmapPlane)_alphaPlaneBox.SelectedItem;
                else
                    _selectionMask = ((PlanarBitmap)_alphaPlaneBox.SelectedItem)[0];
            };

            BitmapPlane mask = analyzerImageChild.GetMask(null);
            // A missing or all-zero mask is not offered. A non-empty mask is added and preselected
            // as the alpha source.
            if (mask != null && mask.Max() > 0)
            {
                mask.Name = "Mask";
                _alphaPlaneBox.Items.Add(mask);
                _alphaPlaneBox.SelectedIndex = 1;
            }

            // Only open images with one plane and the current image's size qualify as alpha
            // sources.
            foreach(PlanarBitmap img in analyzerImageChild.OpenImages().
                Where(ci => ci.Width == imageChild.ChildBitmap.Width && ci.Height == imageChild.ChildBitmap.Height && ci.PlaneCount == 1))
            {
                img.Name = Path.GetFileName(img.Name);
                _alphaPlaneBox.Items.Add(img);
            }

            if (!base.Execute(imageChild))
                return false;

            if (_selectionMask != null)
            {
                // A four-plane result supplies plane 3 as the mask. Otherwise the chosen mask is
                // scaled bilinearly to the new image size.
                if (imageChild.ChildBitmap.PlaneCount == 4)
                {
                    mask = imageChild.ChildBitmap[3];
                }
                else
                {
                    mask = new BitmapPlane(imageChild.ChildBitmap.Width, imageChild.ChildBitmap.Height);
                    ResizeBilinearOperation.ApplyToPlaneParallel(_selectionMask, mask);
                }

                PlanarBitmap alphaBitmap = new PlanarBitmap(mask, imageChild.ChildBitmap.Gamma) { Name = "Mask" };
                analyzerImageChild.CreateChild(alphaBitmap);
            }

            return true;
        }
    }

    class StretchSelectionResizeOperationGUI : StretchSelectionOperationGUI, IBitmapOperationGUI
    {
        public override bool Execute(IAnalyzerImageChild imageChild)
        {
            // The host selection, read as a mask of this image's window, is given to the stretch
            // operation.
            _operation.Selection = ((AnalyzerImageChild)imageChild).GetMask(null);

            return base.Execute(imageChild);
        }
    }

    class PluginTextureSynthesisOperationGUI : IxriVia.ImageProcessing.Forms.TextureSynthesisOperationGUI
    {
        public override bool Execute(IAnalyzerImageChild imageChild)
        {
            // The host selection becomes the texture synthesis mask.
            _op.Mask = ((AnalyzerImageChild)imageChild).GetMask(null);

            return base.Execute(imageChild);
        }
    }
}
