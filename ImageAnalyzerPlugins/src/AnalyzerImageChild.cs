/*
 * Connects plugin operations to the Image Analyzer host's image windows. Each instance pairs the
 * host's ImageContainer with a PlanarBitmap working copy. Results written to ChildBitmap reach the
 * host only through UpdateImageContainer or InvalidateDisplayBitmap, which copy the bitmap back.
 * GetImage and GetMask both go through GetImageChild, which picks a host window by file-name
 * wildcard or, with no mask, by the shared pixel buffer. OpenImages walks every window, and
 * CreateChild only queues bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using IxriVia.Utilities;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;

namespace ImageAnalyzerPlugins
{
    using IxriVia.ImageProcessing.Forms;

    /// <summary>
    /// Interfaces with Image Analyzer program to read/write image windows
    /// </summary>
    class AnalyzerImageChild : IAnalyzerImageChild
    {
        /// <summary>
        /// Host-side image whose Map pointer also identifies this child's own window in
        /// GetImageChild.
        /// </summary>
        public ImageContainer ImageContainer;
        public PlanarBitmap ChildBitmap { get; private set;  }

        public AnalyzerImageChild(ImageContainer imageContainer, PlanarBitmap childBitmap = null)
        {
            ImageContainer = imageContainer;

            // With no bitmap supplied, the working copy is filled from the host container using
            // the host's gamma.
            if (childBitmap == null)
            {
                childBitmap = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                PluginTypes.Assign(childBitmap, ImageContainer, CSharpWrapper.GetImageAnalyzerGamma());
            }

            ChildBitmap = childBitmap;
        }

        enum ChildContents { Image, Mask }

        /// <summary>
        /// Returns the first matching window as a new bitmap, or null for a mask of a zero-width
        /// image, and throws when no window matches.
        /// </summary>
        private unsafe PlanarBitmap GetImageChild(string nameMask, ChildContents contentsType)
        {
            IEnumerable<CmdGetImageWindow> windows = new CSharpWrapper.ImageChildEnumerator().ChildWindows();
            // A mask such as "*.tif" becomes a case-insensitive regex tested only against the
            // file-name part of each window name.
            if (!string.IsNullOrEmpty(nameMask))
            {
                string pattern = StringUtils.WildcardMaskToRegularExpression(nameMask);
                Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                windows = windows.Where(child => regex.IsMatch(Path.GetFileName(Marshal.PtrToStringAnsi(child.Name))));
            }
            else
            {
                // With no mask, it takes the window whose image shares this container's Map
                // pointer.
                windows = windows.Where(child => child.Image.Map == ImageContainer.Map);
            }

            foreach (CmdGetImageWindow window in windows)
            {
                PlanarBitmap result = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                ImageContainer imgcont = window.Image;
                if(contentsType == ChildContents.Mask)
                {
                    // Without a mask buffer in Options, the mask is built from the rectangular
                    // selection and is zero everywhere else.
                    if (window.Image.Options == null)
                    {
                        if (imgcont.Width == 0)
                            return null;
                        result.New(imgcont.Width, imgcont.Height, 1, 1, null);

                        // A negative SelLeft means no selection, which leaves the mask all zero.
                        // The bounds are inclusive, so SelLeft 2 and SelRight 4 set columns 2, 3
                        // and 4.
                        if(window.SelLeft >= 0)
                        {
                            var plane = result[0];
                            for (int y = window.SelTop; y <= window.SelBottom; y++)
                                for (int x = window.SelLeft; x <= window.SelRight; x++)
                                    plane[x, y] = 1;
                        }
                    }
                    else
                    {
                        unsafe
                        {
                            // Options is read as an 8-bit indexed buffer with one byte per pixel,
                            // so the stride equals the width.
                            imgcont.Map = (IntPtr)imgcont.Options;
                        }
                        imgcont.BytesPerLine = imgcont.Width;
                        imgcont.PixelFormat = ImageContainer.Format.Format8bppIndexed;
                        PluginTypes.Assign(result, imgcont, 1f);
                    }
                }
                else
                {
                    PluginTypes.Assign(result, imgcont, ChildBitmap.Gamma);
                }
                result.Name = Marshal.PtrToStringAnsi(window.Name);

                return result;
            }
            throw new Exception("Image window not found (" + nameMask + ")");
        }

        /// <summary>
        /// Get the active image from the Image Analyzer process
        /// </summary>
        public PlanarBitmap GetImage(string nameMask)
        {
            return GetImageChild(nameMask, ChildContents.Image);
        }

        /// <summary>
        /// Get the selected image region in Image Analyzer as a mask
        /// </summary>
        public BitmapPlane GetMask(string nameMask)
        {
            // The mask comes back as a one-plane bitmap, and its only plane is returned carrying
            // the window name.
            var loadedMask = GetImageChild(nameMask, ChildContents.Mask);
            if (loadedMask == null)
            {
                return null;
            }

            loadedMask[0].Name = loadedMask.Name;
            return loadedMask[0];
        }

        /// <summary>
        /// Lazily yields a new bitmap per host window, and the windows are enumerated again on
        /// every iteration.
        /// </summary>
        public IEnumerable<PlanarBitmap> OpenImages()
        {
            foreach (CmdGetImageWindow window in new CSharpWrapper.ImageChildEnumerator().ChildWindows())
            {
                PlanarBitmap result = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                PluginTypes.Assign(result, window.Image, ChildBitmap.Gamma);
                result.Name = Marshal.PtrToStringAnsi(window.Name);

                yield return result;
            }
        }
        
        public void InvalidateDisplayBitmap()
        {
            // When the result has fewer pixels than the host image, all Height times BytesPerLine
            // bytes of host memory are zeroed before the copy.
            if (ChildBitmap.Width * ChildBitmap.Height < ImageContainer.Width * ImageContainer.Height)
            {
                //Reset image memory to 0:
                int imageMemSize = ImageContainer.Height*ImageContainer.BytesPerLine;
                Marshal.Copy(new byte[imageMemSize], 0, ImageContainer.Map, imageMemSize);
            }

            // Order matters: the buffer is cleared first, then the bitmap is copied into the
            // container, then the host refreshes.
            UpdateImageContainer();

            CSharpWrapper.RefreshChildren();
        }

        public void UpdateImageContainer()
        {
            //Copy to output image container:
            try
            {
                PluginTypes.AssignTo(ChildBitmap, ImageContainer);
            }
            catch (Exception e)
            {
                // A copy failure is surfaced as "Invalid result image" with the original exception
                // inside.
                throw new Exception("Invalid result image", e);
            }
        }

        /// <summary>
        /// Bitmaps queued by CreateChild. The list stays null until the first call.
        /// </summary>
        internal List<PlanarBitmap> _createList;
        public void CreateChild(PlanarBitmap bitmap)
        {
            if (_createList == null)
                _createList = new List<PlanarBitmap>();

            _createList.Add(bitmap);
        }
    }
}
