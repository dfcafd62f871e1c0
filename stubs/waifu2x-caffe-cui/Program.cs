// Stand-in for waifu2x-caffe-cui, the external upscaler that Waifu2xResizeWrapperOperation runs.
// A plain stand-in: it takes the same command line (-i input -o output, then -w width or -h height,
// optionally -p cpu) and writes the output image at the size asked for, keeping the aspect ratio,
// by plain pixel replication; the network upscaling itself is not rebuilt.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Waifu2xCaffeCuiStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string input = null, output = null;
            int width = 0, height = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "-i": input = args[i + 1]; break;
                    case "-o": output = args[i + 1]; break;
                    case "-w": width = int.Parse(args[i + 1]); break;
                    case "-h": height = int.Parse(args[i + 1]); break;
                }
            }
            if (input == null || output == null || (width <= 0 && height <= 0))
            {
                Console.WriteLine("usage: waifu2x-caffe-cui -i input -o output (-w width | -h height) [-p cpu]");
                return 1;
            }

            using (var src = new Bitmap(input))
            {
                // Only one side is given; the other follows from the source's aspect ratio.
                if (width <= 0) width = Math.Max(1, (int)Math.Round((double)src.Width * height / src.Height));
                if (height <= 0) height = Math.Max(1, (int)Math.Round((double)src.Height * width / src.Width));
                using (var dst = Scale(src, width, height))
                    dst.Save(output, ImageFormat.Tiff);
            }
            Console.WriteLine("output: " + output);
            return 0;
        }

        private static Bitmap Scale(Bitmap src, int width, int height)
        {
            var srcPixels = new int[src.Width * src.Height];
            var srcData = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < src.Height; y++)
                Marshal.Copy(srcData.Scan0 + y * srcData.Stride, srcPixels, y * src.Width, src.Width);
            src.UnlockBits(srcData);

            var dst = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var dstData = dst.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var line = new int[width];
            for (int y = 0; y < height; y++)
            {
                int sy = Math.Min(src.Height - 1, y * src.Height / height);
                for (int x = 0; x < width; x++)
                    line[x] = srcPixels[sy * src.Width + Math.Min(src.Width - 1, x * src.Width / width)];
                Marshal.Copy(line, 0, dstData.Scan0 + y * dstData.Stride, width);
            }
            dst.UnlockBits(dstData);
            return dst;
        }
    }
}
