/*
 * Upscales the source bitmap by running an external command-line upscaler on temporary TIFF files,
 * then brings its output to the exact requested size. The executable path is a static field shared
 * by all instances. It is filled from the registry or a file dialog on first use and saved back to
 * the registry. Failed runs are retried in CPU mode, then once more with captured output, which
 * becomes the exception message.
 */
using IxriVia.Mathematics;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace IxriVia.ImageProcessing.Operations
{
    public class Waifu2xResizeWrapperOperation : AbstractResizeOperation
    {
        private const string Waifu2xDownloadLink = "https://github.com/lltcggie/waifu2x-caffe/releases";
        public static string Waifu2x_caffe_cui_Path; 

        /// <summary>
        /// Set to true after a failed default run, so later calls in the process go straight to CPU
        /// mode.
        /// </summary>
        public static bool ForceCpu;

        public override void Apply()
        {
            // The registry and then the user are consulted only when the cached path does not
            // point to an existing file.
            if (!File.Exists(Waifu2x_caffe_cui_Path))
            using (var regKey = Registry.CurrentUser.CreateSubKey(@"Software\IxriVia\ImageAnalyzer"))
            {
                Waifu2x_caffe_cui_Path = regKey.GetValue("Waifu2xPath") as string;
                if (!File.Exists(Waifu2x_caffe_cui_Path))
                {
                    if (MessageBox.Show(@"'waifu2x - caffe.zip' must be downloaded from https://github.com/lltcggie/waifu2x-caffe/releases and extracted on the PC", "Download?", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK)
                    {
                        Process.Start(Waifu2xDownloadLink);
                    }

                    var ofd = new OpenFileDialog { FileName = "waifu2x-caffe-cui.exe", Filter = @"waifu2x-caffe-cui.exe|waifu2x-caffe-cui.exe" };
                    // Cancelling the dialog aborts the operation before any temporary file is
                    // written.
                    if (ofd.ShowDialog() != DialogResult.OK) throw new OperationCanceledException();
                    Waifu2x_caffe_cui_Path = ofd.FileName;
                }
               regKey.SetValue("Waifu2xPath", Waifu2x_caffe_cui_Path);
            }

            var sourceBitmap = GetSource();

            var baseFolder = Path.GetTempPath();
            var tempFilePath = Path.Combine(baseFolder, "Waifu2xIn.tif");
            var tempDstPath = Path.Combine(baseFolder, "Waifu2xOut.tif");
            
            sourceBitmap.SaveToFile(tempFilePath);

            try
            {
                // Only one dimension is passed, so the tool keeps the aspect ratio. For a 100x50
                // source and a 200x101 target, (101-1)/50 = 2.0 >= 200/100 = 2.0 selects -h 101.
                // For a 200x100 target, 1.98 < 2.0 selects -w 200.
                var parameters =
                    (NewHeight-1)/(double)sourceBitmap.Height >= NewWidth/(double)sourceBitmap.Width
                        ? $"-i \"{tempFilePath}\" -o \"{tempDstPath}\" -h {NewHeight}"
                        : $"-i \"{tempFilePath}\" -o \"{tempDstPath}\" -w {NewWidth}";
                
                if (ForceCpu)
                    parameters += " -p cpu";

                var psi = new ProcessStartInfo(Waifu2x_caffe_cui_Path, parameters)
                {
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var process = Process.Start(psi)) process.WaitForExit();

                // The only failure signal used is a missing output file; the exit code is not
                // checked.
                if (!File.Exists(tempDstPath))
                {
                    if (!ForceCpu)
                    {
                        ForceCpu = true;
                        psi.Arguments += " -p cpu";
                        using (var process = Process.Start(psi)) process.WaitForExit();
                    }

                    if (!File.Exists(tempDstPath))
                    {
                        // Restart hidden waifu2x process, but this time capture stdout (can't redirect while using "hidden" mode)
                        psi.UseShellExecute = false;
                        psi.RedirectStandardOutput = true;
                        // The output is read before waiting, so a full pipe cannot block the tool.
                        string output;
                        using (var process = Process.Start(psi))
                        {
                            output = process.StandardOutput.ReadToEnd();
                            process.WaitForExit();
                        }

                        if (!File.Exists(tempDstPath))
                        {
                            throw new Exception(output);
                        }
                    }
                }

                DstBitmap.LoadFromFile(tempDstPath);
            }
            finally
            {
                // Both files are removed on success or failure, so a later run's existence check
                // cannot see a leftover output.
                File.Delete(tempFilePath);
                File.Delete(tempDstPath);
            }
            
            if (DstBitmap.Width != NewWidth || DstBitmap.Height != NewHeight)
            {
                // An output that is at most one pixel too large in each dimension, such as 201x101
                // for a 200x100 target, is trimmed by a canvas resize. Any other mismatch is
                // resampled with Lanczos.
                if (IntMath.InRange(DstBitmap.Width - NewWidth, 0, 1) && IntMath.InRange(DstBitmap.Height - NewHeight, 0, 1))
                {
                    new ResizeCanvasOperation { NewWidth = NewWidth, NewHeight = NewHeight, DstBitmap = DstBitmap }.Apply();
                }
                else
                {
                    new ResizeLanczosOperation { NewWidth = NewWidth, NewHeight = NewHeight, DstBitmap = DstBitmap }.Apply();
                }
            }
        }
    }
}
