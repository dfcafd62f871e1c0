using IxriVia.ImageProcessing.ImageAnalyzerPlugins;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    public partial class AnalyzerPluginOperations : BitmapOperation
    {
        private readonly object _sync = new object();
        private bool _gotNewImage;
        private BitmapPlane _dstPlane;

        public AnalyzerPluginWrapper Library;
        public int OperationTag;

        public AnalyzerPluginOperations()
        {
        }

        /// <summary>
        /// Loads the plugin and registers analyzerCallback with it. A false return from
        /// registration throws.
        /// </summary>
        public AnalyzerPluginOperations(string libraryFileName)
        {
            Library = new AnalyzerPluginWrapper(libraryFileName);
            if (!Library.RegisterPlugin(analyzerCallback))
                throw new System.Exception("Plugin registration failed");
        }

        public void Apply(BitmapPlane SrcPlane, BitmapPlane DstPlane)
        {
            ApplyToPlane(SrcPlane, DstPlane);
        }

        /// <summary>
        /// Runs the plug-in's OperationTag on one plane, passed as an 8-bit grey window at gamma 1.
        /// The result comes back in that window's pixels, or through the callback as a new or
        /// replacing image.
        /// </summary>
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            // One plug-in call at a time: the window and the result are shared with the callback.
            lock (_sync)
            {
                PluginTypes.CreateLocalImageContainer(srcPlane.ToPlanarBitmap(1, 1), ref _image);
                try
                {
                    _dstPlane = dstPlane;
                    _gotNewImage = false;
                    Library.ProcessImage(OperationTag, ref _image);
                    if (!_gotNewImage)
                        TakeImage(_image);
                }
                finally
                {
                    PluginTypes.FreeLocalImageContainer(_image);
                    _dstPlane = null;
                }
            }
        }

        private void TakeImage(ImageContainer image)
        {
            var result = new PlanarBitmap(1f);
            PluginTypes.Assign(result, image, 1);
            _dstPlane.TakeOver(result.ToGrayscalePlane(true));
        }

        /// <summary>
        /// Answers the plug-in as its host: the plane is the only (active) window, with no
        /// selection and gamma 1; an image it creates or puts in place of the active one is the
        /// result. Other commands are refused.
        /// </summary>
        private unsafe bool analyzerCallback(int command, System.IntPtr data)
        {
            switch (command)
            {
                case CmdGetType.GetImageWindow:
                    var window = (CmdGetImageWindow*)data;
                    if (window->WindowNumber != 0) return false;
                    window->TotalWindowCount = 1;
                    window->Image = _image;
                    window->SelLeft = -1;
                    return true;
                case CmdGetType.CreateImageWindow:
                    TakeImage(((CmdCreateImageWindow*)data)->Image);
                    return _gotNewImage = true;
                case CmdGetType.ReplaceActiveImage:
                    TakeImage(((CmdReplaceActiveImage*)data)->Image);
                    return _gotNewImage = true;
                case CmdGetType.GetImageSettings:
                    ((CmdGetImageSettings*)data)->ImageGamma = 1;
                    return true;
                case CmdGetType.MakeMenuItem:
                case CmdGetType.SetFileOpenCapability:
                case CmdGetType.UpdateProgress:
                case CmdGetType.RefreshChildren:
                    return true;
            }
            return false;
        }

        private ImageContainer _image;
    }
}
