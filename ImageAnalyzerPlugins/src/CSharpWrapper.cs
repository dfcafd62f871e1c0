using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using IxriVia.Utilities;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.FileFormats;
using IxriVia.ImageProcessing.Forms;
using IxriVia.Utilities.Exceptions;

using IxriVia.ImageProcessing.ImageAnalyzerPlugins;

namespace ImageAnalyzerPlugins
{
    public class InformationException : Exception
    {
        public InformationException(string message)
            : base(message)
        {

        }
    }

    /// <summary>
    /// This is the C# end of the wrapper API for ImageAnalyzer plugins
    /// </summary>
    public class CSharpWrapper
    {
        static AnalyzerCallback _callback;

        /// <summary>
        /// Register the plugin library in the ImageAnalyzer.dll, and register all available
        /// plugin functions in the PluginOperationGUIs class below
        /// </summary>
        /// <param name="callBack">c++ equivalent: HANDLE (FUNCPTR) CB,  For input to ImageAnalyzer</param>
        /// <returns>1 OK</returns>
        public int RegisterPlugin(IntPtr callBack)
        {
            PluginOperationGUIs.Register();
            _callback = Marshal.GetDelegateForFunctionPointer(callBack, typeof(AnalyzerCallback)) as AnalyzerCallback;
            unsafe
            {
                // Add all available plugins to the GUI menu
                foreach (var op in BitmapOperationGUIItemList.GetInstance())
                {
                    var m = new CmdMakeMenuItem();
                    // Not using (m): that would dispose a copy taken before the strings are set
                    try
                    {
                        int lastDiv = op.MenuItemText.LastIndexOf('|');
                        m.Menu = Marshal.StringToHGlobalAnsi(op.MenuItemText.Substring(0, lastDiv));
                        m.Caption = Marshal.StringToHGlobalAnsi(op.MenuItemText.Substring(lastDiv + 1));
                        m.Hint = Marshal.StringToHGlobalAnsi(op.Hint);
                        m.Tag = op.Tag;
                        _callback(CmdGetType.MakeMenuItem, new IntPtr(&m));
                    }
                    finally
                    {
                        m.Dispose();
                    }
                }
                // Register our own bitmap format
                PlanarBitmap.RegisterFileFormatHandler(new PFMFormatHandler());
                PlanarBitmap.RegisterFileFormatHandler(new HDRFormatHandler());

                // Add an additional file extension to the open dialog box
                var f = new CmdSetFileOpenCapability();
                try
                {
                    f.Filter = Marshal.StringToHGlobalAnsi("HDR image (*.pfm,*.hdr)|*.pfm;*.hdr");
                    f.Tag = BitmapOperationGUIItemList.GetInstance().FirstOrDefault(i => i.BitmapOperationGUIType == typeof(LaplacianFilterOperationExGUI)).Tag;
                    _callback(CmdGetType.SetFileOpenCapability, new IntPtr(&f));
                }
                finally
                {
                    f.Dispose();
                }

                ExceptionHandler.Install();
                BitmapOperationForm.ProgressCallback = SetProgress;
                return 1;
            }
        }

        /// <summary>
        /// Execute a plugin operation, or open a file when the image container holds a file name
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="imageContainer"></param>
        /// <returns>0 OK, 1 not executed, 6 unknown operation</returns>
        public unsafe int ProcessImage(int tag, ImageContainer* imageContainer)
        {
            var opList = BitmapOperationGUIItemList.GetInstance();
            // ic is a copy of the host's container. On a file open it is replaced by the new
            // window's container, so the result is written into that window and not into the
            // caller's.
            var ic = *imageContainer;
            ImageAnalyzerPlugins.AnalyzerImageChild imgChild;
            IBitmapOperationGUI operationGUI = null;

            // A Byte pixel format marks a file open request. Map then holds the file name, not
            // pixel data, so this branch has to run before any attempt to read Map as an image.
            if (imageContainer->PixelFormat == ImageContainer.Format.Byte)
            {
                // Here on file open, assuming the file name is "Map" in the image container
                string fileName = Marshal.PtrToStringAnsi(imageContainer->Map);
                if (string.IsNullOrEmpty(fileName))
                    throw new InformationException("No image loaded");

                // Load the image and normalize the middle pyramid (the tone brightness equalization tweak)
                var hdrImage = new PlanarBitmap();
                hdrImage.LoadFromFile(fileName);
                // The scale comes from the maximum of the middle plane only, so other planes may
                // still exceed 1. For example, a middle-plane maximum of 4 multiplies every plane
                // by 0.25.
                var tm = ((MatrixFloat)hdrImage[hdrImage.PlaneCount / 2]).Max();
                // An all-zero or negative middle plane gives tm <= 0. Scaling is skipped then,
                // which avoids dividing by zero or flipping the sign.
                if (tm > 0)
                    Parallel.For(0, hdrImage.PlaneCount, i => ((MatrixFloat)hdrImage[i]).Mult(1 / tm));

                // Create a new image window containing the loaded image
                var newImageContainer = new CmdCreateImageWindow();
                PluginTypes.CreateLocalImageContainer(hdrImage, ref newImageContainer.Image);
                try
                {
                    // The window is named after the file path, because the lookup below finds the
                    // new window by comparing names with fileName.
                    newImageContainer.Name = imageContainer->Map;
                    _callback(CmdGetType.CreateImageWindow, new IntPtr(&newImageContainer));
                }
                finally
                {
                    // The host is expected to have taken its own copy by the time the callback
                    // returns, so the local container is freed even if the callback throws.
                    PluginTypes.FreeLocalImageContainer(newImageContainer.Image);
                }

                // Now fetch the new window as an image container, and create the child image interface class
                ic = new ImageChildEnumerator().ChildWindows().FirstOrDefault(c => Marshal.PtrToStringAnsi(c.Name) == fileName).Image;
                imgChild = new ImageAnalyzerPlugins.AnalyzerImageChild(ic, hdrImage);
            }
            else if (tag < 0)
            {
                // Here if a plugin is run from the ImageAnalyzer image window, fetch the image
                var image = new PlanarBitmap();
                // A negative tag means the host started the plugin itself, and Options carries the
                // Map of the full image window.
                PluginTypes.Assign(image, *imageContainer, GetImageAnalyzerGamma());

                // Normalize image as above
                var tm = ((MatrixFloat)image[image.PlaneCount / 2]).Max();
                if (tm > 0)
                    Parallel.For(0, image.PlaneCount, i => ((MatrixFloat)image[i]).Mult(1 / tm));

                // Fetch the image window whose image map is the options of the image container
                ic = new ImageChildEnumerator().ChildWindows().FirstOrDefault(c => c.Image.Map == (IntPtr)imageContainer->Options).Image;

                // Make sure the fetched image is the full image
                if (ic.Width != image.Width)
                    throw new Exception("Image window not found, perhaps you are using an old version of the plugin?");

                // Otherwise create a child image interface class
                imgChild = new ImageAnalyzerPlugins.AnalyzerImageChild(ic, image);

                // -1 picks the Laplacian filter, and any other negative tag picks local contrast.
                // These tags never index opList.
                if (tag == -1)
                    // Laplacian filter
                    operationGUI = new LaplacianFilterOperationGUI();
                else
                    // Increase local contrast operation
                    operationGUI = new IncreaseLocalContrastOperationGUI();
            }
            else
            {
                // Create the image interface class
                imgChild = new ImageAnalyzerPlugins.AnalyzerImageChild(*imageContainer);
            }

            if (operationGUI == null)
            {
                // Tags index the registered GUI list. An out-of-range value returns 6, and the
                // operation is not created.
                if (tag < 0 || tag >= opList.Count)
                    return 6;

                // Prepare the filter GUI
                operationGUI = (IBitmapOperationGUI)Activator.CreateInstance(opList[tag].BitmapOperationGUIType);
            }

            if (operationGUI.Execute(imgChild))
            {
                // The size is compared with the caller's container, not with ic. After a file open
                // the result therefore goes through the replace or new window path unless the
                // sizes match.
                if (imgChild.ChildBitmap.Width == imageContainer->Width && imgChild.ChildBitmap.Height == imageContainer->Height)
                {
                    // Same size, copy the result into the image container
                    imgChild.UpdateImageContainer();
                    CreateChildWindows(imgChild);
                    return 0;
                }
                else
                {
                    // For new image size we need to replace the image or create a new window
                    var newImageContainer = new CmdReplaceActiveImage();
                    PluginTypes.CreateLocalImageContainer(imgChild.ChildBitmap, ref newImageContainer.Image);
                    try
                    {
                        // The host may refuse to replace the active image. In that case the result
                        // is shown in a new window that reuses the same local container.
                        if (_callback(CmdGetType.ReplaceActiveImage, new IntPtr(&newImageContainer)))
                        {
                            CreateChildWindows(imgChild);
                            return 0;
                        }
                        var newWindow = new CmdCreateImageWindow();
                        newWindow.Image = newImageContainer.Image;
                        _callback(CmdGetType.CreateImageWindow, new IntPtr(&newWindow));
                    }
                    finally
                    {
                        // Freed on every path, including the early return 0 inside the try.
                        PluginTypes.FreeLocalImageContainer(newImageContainer.Image);
                    }
                }
                CreateChildWindows(imgChild);
            }
            // 1 is returned when the user cancels the operation, and also after a result was shown
            // in a new window.
            return 1;
        }
        /// <summary>
        /// Hand the bitmaps the dialog collected through CreateChild to the host as new windows,
        /// after the result is in place (a new window becomes the host's active one)
        /// </summary>
        static unsafe void CreateChildWindows(ImageAnalyzerPlugins.AnalyzerImageChild imgChild)
        {
            if (imgChild._createList == null)
                return;
            foreach (var bitmap in imgChild._createList)
            {
                var newImageContainer = new CmdCreateImageWindow();
                PluginTypes.CreateLocalImageContainer(bitmap, ref newImageContainer.Image);
                newImageContainer.Name = Marshal.StringToHGlobalAnsi(bitmap.Name);
                try
                {
                    _callback(CmdGetType.CreateImageWindow, new IntPtr(&newImageContainer));
                }
                finally
                {
                    Marshal.FreeHGlobal(newImageContainer.Name);
                    PluginTypes.FreeLocalImageContainer(newImageContainer.Image);
                }
            }
        }
        /// <summary>
        /// Get ImageAnalyzer's gamma settings
        /// </summary>
        /// <returns></returns>
        public unsafe static float GetImageAnalyzerGamma()
        {
            // 2.2 is used whenever the host does not answer or returns a settings block too small
            // to hold the gamma field.
            var gamma = BitmapGammaLookup.DefaultMonitorGamma;
            var imageSettings = new CmdGetImageSettings();
            // Size tells the host how large the buffer is, and the host writes back how much it
            // filled. Gamma is read only if at least two floats were filled.
            imageSettings.Size = sizeof(CmdGetImageSettings);
            if (_callback(CmdGetType.GetImageSettings, new IntPtr(&imageSettings)) && imageSettings.Size >= sizeof(float) * 2)
                gamma = imageSettings.ImageGamma;
            return gamma;
        }
        /// <summary>
        /// Set the progress counter (based on a percentage)
        /// </summary>
        /// <param name="progress">0 to 100</param>
        public unsafe static void SetProgress(float progress)
        {
            var updateProgress = new CmdUpdateProgress();
            // The value is rounded to an integer percent before it is sent to the host.
            updateProgress.Progress = IntMath.Round(progress);
            _callback(CmdGetType.UpdateProgress, new IntPtr(&updateProgress));
        }
        /// <summary>
        /// Refresh windows
        /// </summary>
        public static void RefreshChildren()
        {
            _callback(CmdGetType.RefreshChildren, IntPtr.Zero);
        }

        /// <summary>
        /// Iterate over the open image windows
        /// </summary>
        public struct ImageChildEnumerator
        {
            /// <summary>
            /// This starts at 0 and only increases. Each ChildWindows enumeration therefore works
            /// only on a fresh enumerator, and every caller creates a new one.
            /// </summary>
            int _childIndex;
            /// <summary>
            /// Fetch a child image window given the index
            /// </summary>
            /// <param name="childIndex"></param>
            /// <param name="child"></param>
            /// <returns></returns>
            public static unsafe bool GetChildWindow(int childIndex, out CmdGetImageWindow child)
            {
                var c = new CmdGetImageWindow();
                c.WindowNumber = childIndex;
                var result = _callback(CmdGetType.GetImageWindow, new IntPtr(&c));
                child = c;
                return result;
            }
            /// <summary>
            /// C# alias for this class (Could also be done by implementing IEnumerable().GetEnumerator() and MoveNext() and Current())
            /// </summary>
            /// <returns></returns>
            public IEnumerable<CmdGetImageWindow> ChildWindows()
            {
                // Enumeration stops at the first index the host rejects, so windows are expected
                // to be numbered without gaps.
                while (GetChildWindow(_childIndex++, out CmdGetImageWindow c))
                    yield return c;
            }
        }

        /// <summary>
        /// Many of the algorithms in ImageAnalyzer use images and access the data in these images through an IAnalyzerImageChild interface,
        /// this is the c# implementation of the interface
        /// </summary>
        internal class AnalyzerImageChild : IAnalyzerImageChild
        {
            enum ChildContents { Image, Mask }

            public ImageContainer ImageContainer;
            public PlanarBitmap ChildBitmap { get; private set; }

            public AnalyzerImageChild(ImageContainer imageContainer, PlanarBitmap childBitmap = null)
            {
                // Create an image child interface from an image container
                this.ImageContainer = imageContainer;
                // When no bitmap is given, the container's pixels are copied in using the host
                // gamma.
                if (childBitmap == null)
                {
                    childBitmap = new PlanarBitmap();
                    PluginTypes.Assign(childBitmap, ImageContainer, GetImageAnalyzerGamma());
                }
                ChildBitmap = childBitmap;
            }

            /// <summary>
            /// Fetch the image window matching the name mask, or the window of this image container if no mask is given
            /// </summary>
            /// <param name="nameMask"></param>
            /// <param name="contentsType"></param>
            /// <returns></returns>
            unsafe PlanarBitmap GetImageChild(string nameMask, ChildContents contentsType)
            {
                var children = new ImageChildEnumerator().ChildWindows();
                if (!string.IsNullOrEmpty(nameMask))
                {
                    // Look for image child matching nameMask
                    var fileMask = StringUtils.WildcardMaskToRegularExpression(nameMask);
                    var re = new Regex(fileMask, RegexOptions.IgnoreCase);
                    // Only the file name part of the window name is matched, without case
                    // sensitivity, against the wildcard mask.
                    children = children.Where(child => re.IsMatch(Path.GetFileName(Marshal.PtrToStringAnsi(child.Name))));
                }
                else
                    children = children.Where(child => child.Image.Map == this.ImageContainer.Map);

                // Find first match
                foreach (var child in children)
                {
                    // Create an image container from child
                    var childWindow = child;
                    var bitmap = new PlanarBitmap();
                    var ic = childWindow.Image;
                    if (contentsType == ChildContents.Mask)
                        // Try to interpret childWindow as a mask
                        if ((IntPtr)ic.Options == IntPtr.Zero)
                        {
                            // No mask available: use the selection rectangle as mask
                            bitmap.New(ic.Width, ic.Height, 1, 1f);
                            // A negative SelLeft means there is no selection. The mask then stays
                            // as created by New with 1f, and there is no second fill.
                            if (childWindow.SelLeft >= 0)
                            {
                                var plane = bitmap[0];
                                // The selection bounds are inclusive on both ends.
                                for (int y = childWindow.SelTop; y <= childWindow.SelBottom; ++y)
                                    for (int x = childWindow.SelLeft; x <= childWindow.SelRight; ++x)
                                        plane[x, y] = 1;
                            }
                        }
                        else
                        {
                            // Here if options is non zero, we have a mask interpret the options and create it
                            ic.Map = (IntPtr)ic.Options;
                            // The mask bytes are taken as one byte per pixel with no row padding,
                            // so the stride equals the width.
                            ic.BytesPerLine = ic.Width;
                            ic.PixelFormat = ImageContainer.Format.Mask;
                            // Mask values are read linearly with gamma 1.
                            PluginTypes.Assign(bitmap, ic, 1);
                        }
                    else
                        // Try to interpret childWindow as an image
                        PluginTypes.Assign(bitmap, ic, ChildBitmap.Gamma);

                    bitmap.Name = Marshal.PtrToStringAnsi(childWindow.Name);
                    return bitmap;
                }
                // This is reached when no window matches. The mask text is included in the message
                // to show which name failed.
                throw new Exception("Image window not found (" + nameMask + ")");
            }
            /// <summary>
            /// Fetch parent image
            /// </summary>
            /// <param name="nameMask"></param>
            /// <returns></returns>
            public PlanarBitmap GetImage(string nameMask)
            {
                return GetImageChild(nameMask, ChildContents.Image);
            }
            /// <summary>
            /// Fetch parent mask (image window existing when clicking one of the plugin menu items)
            /// </summary>
            /// <param name="nameMask"></param>
            /// <returns></returns>
            public BitmapPlane GetMask(string nameMask)
            {
                var bmp = GetImageChild(nameMask, ChildContents.Mask);
                // The plane gets the window name, because only the plane is returned to the
                // caller.
                bmp[0].Name = bmp.Name;
                return bmp[0];
            }
            /// <summary>
            /// Enumerate all open images
            /// </summary>
            /// <returns></returns>
            public IEnumerable<PlanarBitmap> OpenImages()
            {
                var children = new ImageChildEnumerator().ChildWindows();
                foreach (var imageChild in children)
                {
                    PlanarBitmap bitmap = new PlanarBitmap();
                    PluginTypes.Assign(bitmap, imageChild.Image, ChildBitmap.Gamma);
                    bitmap.Name = Marshal.PtrToStringAnsi(imageChild.Name);
                    // Each bitmap is built only when the enumeration reaches it, so windows opened
                    // or closed during the loop can change what is returned.
                    yield return bitmap;
                }
            }

            /// <summary>
            /// Update ImageAnalyzer with a new image
            /// </summary>
            public void InvalidateDisplayBitmap()
            {
                // Only the pixel counts are compared. When the result covers fewer pixels, the
                // whole old buffer is zeroed first so no stale pixels stay visible outside the new
                // image.
                if (ChildBitmap.Width * ChildBitmap.Height < ImageContainer.Width * ImageContainer.Height)
                {
                    // Clear the image container when the new image is smaller
                    var h = ImageContainer.Height * ImageContainer.BytesPerLine;
                    Marshal.Copy(new byte[h], 0, ImageContainer.Map, h);
                }
                UpdateImageContainer();
                RefreshChildren();
            }

            public void UpdateImageContainer()
            {
                // Update the image container of this instance 
                try
                {
                    PluginTypes.AssignTo(ChildBitmap, ImageContainer);
                }
                catch (Exception exc)
                {
                    // Wraps any failure in the copy back into the host container, keeping the
                    // original error as the inner exception.
                    throw new Exception("Invalid result image", exc);
                }
            }
        }
    }

    static class PluginOperationGUIs
    {
        /// <summary>
        /// Register all plugins
        /// </summary>
        public static void Register()
        {
            var opList = BitmapOperationGUIItemList.GetInstance();
            // A tag is an index into this list, so the order of these calls fixes the tags sent to
            // the host. Appending keeps the existing tags.
            opList.Add(typeof(SharpenFilterOperationGUI), "Operations|Filters|Advanced sharpen...", Keys.None, "Sharpen edges");
            opList.Add(typeof(DomainTransformFilterOperationGUI), "Operations|Filters|Domain transform filter...", Keys.None, "Edge preserving smoothing or sharpening filter");
            opList.Add(typeof(IncreaseLocalContrastOperationGUI), "Operations|Color correction|Increase local contrast...", Keys.None, "Adaptive contrast enhancement, tone mapping and color adjustment");
            // The HDR file-open capability is tied to this entry's tag. It must therefore be
            // registered before RegisterPlugin looks it up.
            opList.Add(typeof(LaplacianFilterOperationExGUI), "Operations|Color correction|Laplacian pyramid filter...", Keys.None, "Edge preserving filter for tonemapping and detail enhancement or smoothing (Ctrl+C will copy current image to clipboard)");
            opList.Add(typeof(WarpSharpResizeOperationGUI), "Operations|Size & orientation|Warp sharp resize...", Keys.None, "Upsample image using warp sharpening");
            opList.Add(typeof(CannyEdgeDetectorOperationGUI), "Operations|Filters|Edge detection|Canny edge detector...", Keys.None, "Edge detection");
            opList.Add(typeof(SaturationOperationGUI), "Operations|Color correction|Saturation and vibrance...", Keys.None, null);
            opList.Add(typeof(PluginTextureSynthesisOperationGUI), "Operations|Image|Hole fill texture synthesis...", Keys.None, "Do texture synthesis in selected area");
            opList.Add(typeof(PluginScriptOperationGUI), "Operations|Image|Script...", Keys.None, "User defined C# filter script");
            opList.Add(typeof(PluginBitmapRegistrationGUI), "Operations|Transformations|Register images...", Keys.None, "Align all images open to the active");
        }
    }
}
