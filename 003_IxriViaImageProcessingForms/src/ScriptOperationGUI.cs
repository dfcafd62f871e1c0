using System;
using System.Collections.Generic;

namespace IxriVia.ImageProcessing.Forms
{
    /// <summary>
    /// Dialog for a user C# filter script that is compiled at run time and applied to the image.
    /// </summary>
    public class ScriptOperationGUI : BitmapOperationForm, IBitmapOperationGUI
    {
        public bool ShowStackTrace;
        public Func<string, PlanarBitmap> GetImageCallback;
        public Func<string, BitmapPlane> GetMaskCallback;
        public Func<IEnumerable<PlanarBitmap>> OpenImagesCallback;
        public Action<float> ProgressUpdateCallback;

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            throw new NotImplementedException("stub");
        }
    }
}
