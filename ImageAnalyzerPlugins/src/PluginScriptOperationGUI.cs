/*
 * Runs the script dialog against the host. Execute routes image, mask and open-image lookups to
 * the active child and sends progress to the host's progress display. It hides stack traces and
 * returns whatever the base Execute returns.
 */
using System;
using System.Collections.Generic;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Forms;
using IxriVia.Utilities;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;
using System.Windows.Forms;

namespace ImageAnalyzerPlugins
{
    class PluginScriptOperationGUI : ScriptOperationGUI, IBitmapOperationGUI
    {
        public bool Execute(IxriVia.ImageProcessing.Forms.IAnalyzerImageChild imageChild)
        {
            AnalyzerImageChild child = (AnalyzerImageChild)imageChild;

            ShowStackTrace = false;

            GetImageCallback = new Func<string, PlanarBitmap>(child.GetImage);
            GetMaskCallback = new Func<string, BitmapPlane>(child.GetMask);
            OpenImagesCallback = new Func<IEnumerable<PlanarBitmap>>(child.OpenImages);
            ProgressUpdateCallback = new Action<float>(CSharpWrapper.SetProgress);

            return base.Execute(imageChild);
        }
    }
}
