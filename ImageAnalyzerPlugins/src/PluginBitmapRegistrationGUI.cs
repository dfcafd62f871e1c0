/*
 * Connects the bitmap registration dialog to the host's open image windows. Execute builds a map
 * from PlanarBitmap to each window's ImageContainer. It reuses the active child's bitmap for its
 * own window and copies each other window of the same size into a new bitmap. The base dialog
 * lists those bitmaps through OpenImagesCallback and writes results back through
 * UpdateImageCallback, which copies a bitmap into its container and refreshes the windows.
 */
using System.Collections.Generic;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Forms;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;

namespace ImageAnalyzerPlugins
{
    class PluginBitmapRegistrationGUI : BitmapRegistrationGUI, IBitmapOperationGUI
    {
        public bool Execute(IxriVia.ImageProcessing.Forms.IAnalyzerImageChild imageChild)
        {
            AnalyzerImageChild child = (AnalyzerImageChild)imageChild;
            Dictionary<PlanarBitmap, ImageContainer> childBitmaps = new Dictionary<PlanarBitmap, ImageContainer>();

            foreach (CmdGetImageWindow cw in new CSharpWrapper.ImageChildEnumerator().ChildWindows())
            {
                if (cw.Image.Map == child.ImageContainer.Map)
                {
                    childBitmaps.Add(child.ChildBitmap, cw.Image);
                }
                else if(cw.Image.Width == child.ImageContainer.Width && cw.Image.Height == child.ImageContainer.Height)
                {
                    PlanarBitmap bitmap = new PlanarBitmap();
                    PluginTypes.Assign(bitmap, cw.Image, imageChild.ChildBitmap.Gamma);
                    bitmap.Name = Marshal.PtrToStringAnsi(cw.Name);
                    childBitmaps.Add(bitmap, cw.Image);
                }
            }

            OpenImagesCallback = () =>
                {
                    return childBitmaps.Keys;
                };
            UpdateImageCallback = delegate(PlanarBitmap bitmap)
                {
                    ImageContainer srcImage = childBitmaps[bitmap];
                    // A bitmap with fewer pixels than its container would leave old pixels around
                    // it, e.g. 90x90 written into 100x100 (8100 < 10000). The whole buffer of
                    // Height times BytesPerLine bytes is therefore zeroed first.
                    if (bitmap.Width * bitmap.Height < srcImage.Width * srcImage.Height)
                    {
                        // Clear registered image:
                        int length = srcImage.Height * srcImage.BytesPerLine;
                        Marshal.Copy(new byte[length], 0, srcImage.Map, length);
                    }

                    PluginTypes.AssignTo(bitmap, srcImage);
                    CSharpWrapper.RefreshChildren();
                };

            base.Execute(imageChild);

            // Returns false regardless of the dialog's outcome; results reach the windows through
            // UpdateImageCallback.
            return false;
        }
    }
}
