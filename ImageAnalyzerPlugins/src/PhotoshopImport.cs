/*
 * Imports Photoshop documents into Image Analyzer. ImportPSDLayers uses CreateLayerChild to open
 * host windows for each layer and its masks, and collects one pipe-separated line per window into
 * a temporary .ialayers file. That file is passed to the host and then deleted. ImportLayer turns
 * a layer into a bitmap plus optional opacity and user masks, and PSDFormatHandler uses it to load
 * only the base layer of a .psd as one bitmap.
 */
using PhotoshopFile;
using IxriVia.ImageProcessing.FileFormats;
using IxriVia.ImageProcessing.FileFormats.PhotoShop;
using IxriVia.ImageProcessing;
using IxriVia.Mathematics.LinearAlgebra;
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using IxriVia.Utilities;
using IxriVia.ImageProcessing.Operations;

namespace ImageAnalyzerPlugins
{
    static class PhotoshopImport
    {
        public static void ImportPSDLayers(string fileName)
        {
            PsdFile psd = new PsdFile(fileName, new LoadContext());
            // An unnamed base layer takes the file name without its extension.
            if (string.IsNullOrEmpty(psd.BaseLayer.Name))
                psd.BaseLayer.Name = Path.GetFileNameWithoutExtension(fileName);

            StringBuilder createSequence = new StringBuilder();
            // The base layer's windows are created here, but the line returned for it is not added
            // to the sequence.
            CreateLayerChild(psd, psd.BaseLayer, true);

            var childrenLayers = psd.Layers.Concat(new Layer[] { psd.BaseLayer });
            foreach (var layer in psd.Layers)
            {
                // An empty name becomes "Layer". Other names are encoded and any '|' becomes '-',
                // because '|' separates fields in the sequence file.
                if (string.IsNullOrEmpty(layer.Name))
                    layer.Name = "Layer";
                else
                    layer.Name = layer.Name.EncodeString().Replace('|', '-');

                // Appends '0' until no other layer, the base layer included, has the same name, so
                // a second "Layer" becomes "Layer0", or "Layer00" if that name is also taken.
                while (childrenLayers.Any(l => l != layer && l.Name == layer.Name))
                    layer.Name += '0';

                // isFirstLayer stays true until a supported layer has added text, so an
                // unsupported first layer hands the flag on to the next layer.
                createSequence.Append(CreateLayerChild(psd, layer, createSequence.Length == 0));
            }

            // The sequence file is named after the source file and placed in the temp folder. It
            // is deleted once OpenFile returns.
            string tmpFile = Path.GetTempPath() + Path.GetFileNameWithoutExtension(fileName) + ".ialayers";
            StringUtils.SaveToFile(createSequence, tmpFile);

            CSharpWrapper.OpenFile(tmpFile);
            File.Delete(tmpFile);
        }

        /// <summary>
        /// Creates the host windows for one layer and returns its lines in the form
        /// name|visible|blend mode|opacity|left|top|formula|, plus a line for the opacity mask when
        /// there is one. Returns null when the layer can't be imported.
        /// </summary>
        private static string CreateLayerChild(PsdFile psd, Layer layer, bool isFirstLayer)
        {
            PlanarBitmap layerBitmap;
            BitmapPlane opacityMask, userMask;
            if (!ImportLayer(psd, layer, out layerBitmap, out opacityMask, out userMask))
                return null; //Unsupported file

            string result = "";

            string name = layerBitmap.Name;
            string visible = layer.Visible ? "1" : "0";
            string position = layer.Rect.Left.ToString() + "|" + layer.Rect.Top.ToString();
            string blendMode = "0";
            string blendFormula = "";
            // Only these six keys map to a mode and formula. Any other key keeps mode 0 and no
            // formula. Each formula mixes the blend with p1 by v out of 255: v = 255 gives the
            // pure blend, and v = 0 gives p1.
            if (layer.BlendModeKey == "mul ")
            {
                blendMode = "7";
                blendFormula = "(p1*p2/255*v+p1*(255-v))/255";
            }
            else if (layer.BlendModeKey == "div ")
            {
                blendMode = "12";
                blendFormula = "(p1*255/(256-p2)*v+p1*(255-v))/255";
            }
            else if (layer.BlendModeKey == "scrn")
            {
                blendMode = "9";
                blendFormula = "((255-(255-p1)*(255-p2)/255)*v+p1*(255-v))/255";
            }
            else if (layer.BlendModeKey == "over")
            {
                blendMode = "8";
                blendFormula = "(if(p1<128,(2*p1*p2/255),255-2*(255-p1)*(255-p2)/255)*v+p1*(255-v))/255";
            }
            else if (layer.BlendModeKey == "sLit")
            {
                blendMode = "11";
                blendFormula = "((255*(1-2*p2/255)*(p1/255)^2+2*p1*p2/255)*v+p1*(255-v))/255";
            }
            else if (layer.BlendModeKey == "hLit")
            {
                blendMode = "10";
                blendFormula = "(if(p2<128,(2*p1*p2/255),255-2*(255-p1)*(255-p2)/255)*v+p1*(255-v))/255";
            }

            result += name + "|" + visible + "|" + blendMode + "|" + layer.Opacity.ToString() + "|" + position + "|" + blendFormula + "|\n";

            CSharpWrapper.CreateImageChild(layerBitmap);
            if(userMask != null)
            {
                CSharpWrapper.CreateImageChild(new PlanarBitmap(userMask, 1) { Name = userMask.Name });
                if (opacityMask != null)
                {
                    // Channel -1 holds the opacity mask and channel -2 the user mask. Their
                    // rectangles place each mask in the document.
                    var opacityRc = layer.Channels.First(l => l.ID == -1).Rect;
                    var maskRc = layer.Channels.First(l => l.ID == -2).Rect;

                    // A user mask whose rectangle neither equals nor contains the opacity
                    // rectangle is first pasted into a blank plane of opacity size. For example, a
                    // mask at left 14 over an opacity rectangle at left 10 lands 4 pixels in.
                    if(opacityRc != maskRc && !maskRc.Contains(opacityRc))
                    {
                        BitmapPlane alignedMask = new BitmapPlane(opacityRc.Width, opacityRc.Height);
                        alignedMask.Paste(userMask, maskRc.Left - opacityRc.Left, maskRc.Top - opacityRc.Top);
                        userMask = alignedMask;
                        maskRc = opacityRc;
                    }
                    // The user mask is multiplied pixel by pixel into the opacity mask at the same
                    // offset.
                    opacityMask.Paste(userMask, maskRc.Left - opacityRc.Left, maskRc.Top - opacityRc.Top, (p1, p2) => p1 * p2);
                }
            }

            if(opacityMask != null)
            {
                CSharpWrapper.CreateImageChild(new PlanarBitmap(opacityMask, 1) { Name = opacityMask.Name });

                // The mask line is hidden for the first layer and otherwise follows the layer's
                // visibility.
                string maskVisible = isFirstLayer ? "0" : visible;
                result += opacityMask.Name + "|" + maskVisible + "|3|255|" + position + "||\n";
            }

            return result;
        }

        /// <summary>
        /// Returns false only when the layer bitmap can't be created. Each mask stays null when its
        /// channel is absent or yields no plane.
        /// </summary>
        private static bool ImportLayer(PsdFile psd, Layer layer, out PlanarBitmap layerBitmap, out BitmapPlane opacityMask, out BitmapPlane userMask)
        {
            opacityMask = null;
            userMask = null;

            layerBitmap = PhotoshopLayers.CreateLayerBitmap(psd, layer);
            if (layerBitmap == null)
                return false;

            var opacityMaskChannel = layer.Channels.FirstOrDefault(ch => ch.ID == -1);
            if (opacityMaskChannel != null)
            {
                // An opacity mask whose rectangle differs from the layer's rectangle stops the
                // import with an exception.
                if (opacityMaskChannel.Rect != layer.Rect)
                    throw new Exception("Unexpected opacity mask Rect");

                opacityMask = PhotoshopLayers.CreateChannelPlane(psd, opacityMaskChannel);
                if (opacityMask != null)
                    opacityMask.Name = layer.Name + " mask";
            }

            var userMaskChannel = layer.Channels.FirstOrDefault(ch => ch.ID == -2);
            if (userMaskChannel != null)
            {
                userMask = PhotoshopLayers.CreateChannelPlane(psd, userMaskChannel);
                if (userMask != null)
                    userMask.Name = layer.Name + " user";
            }

            return true;
        }

        public class PSDFormatHandler : BitmapFileFormatHandler
        {
            public override string GetLoadFormats() { return "*.psd"; }

            /// <summary>
            /// Reads only the base layer from the stream into the caller's bitmap. Its masks are
            /// loaded but not used.
            /// </summary>
            public override void LoadFromStream(Stream source, string formatExt, PlanarBitmap bitmap, PlanarBitmap.DecodingOptions decodingOptions)
            {
                PsdFile psd = new PsdFile(source, new LoadContext());
                PlanarBitmap layerBitmap;
                BitmapPlane opacityMask, userMask;
                if (!ImportLayer(psd, psd.BaseLayer, out layerBitmap, out opacityMask, out userMask))
                    throw new Exception("Unsupported file");

                bitmap.TakeOver(layerBitmap);
            }
        }
    }
}
