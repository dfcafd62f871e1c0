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

        private bool analyzerCallback(int command, System.IntPtr data)
        {
            throw new System.NotImplementedException("stub");
        }
    }
}
