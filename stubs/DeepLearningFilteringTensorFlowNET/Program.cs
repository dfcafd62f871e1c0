// Stand-in for DeepLearningFilteringTensorFlowNET, the external denoiser that 003's
// ExternalAIDenoisingOperation starts and talks to through anonymous pipes.
// A plain stand-in: it speaks the same protocol and hands the planes back smoothed by a 3x3 mean;
// no network is loaded or run. Command line: <input pipe handle> <output pipe handle> ["network.pb"].
// Input: int width, int height, then three planes of width*height floats. Stdout: "NN% done"
// lines up to "100% done". Output: the three planes, in the same layout.
using System;
using System.IO;
using System.IO.Pipes;

namespace DeepLearningFilteringStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: DeepLearningFilteringTensorFlowNET <input pipe handle> <output pipe handle> [network.pb]");
                return 1;
            }
            using (Stream output = OpenPipe(args[1], PipeDirection.Out))
            using (Stream input = OpenPipe(args[0], PipeDirection.In))
            {
                var reader = new BinaryReader(input);
                int width = reader.ReadInt32();
                int height = reader.ReadInt32();
                byte[] planes = reader.ReadBytes(width * height * 4 * 3);
                Console.WriteLine("50% done");
                Smooth(planes, width, height);
                Console.WriteLine("100% done");
                Console.Out.Flush();
                output.Write(planes, 0, planes.Length);
            }
            return 0;
        }

        private static void Smooth(byte[] planes, int width, int height)
        {
            var src = new float[planes.Length / 4];
            var dst = new float[src.Length];
            Buffer.BlockCopy(planes, 0, src, 0, planes.Length);
            for (int i = 0; i < dst.Length; i++)
            {
                int p = i / (width * height) * width * height, x = i % width, y = i / width % height;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        dst[i] += src[p + Math.Min(Math.Max(y + dy, 0), height - 1) * width + Math.Min(Math.Max(x + dx, 0), width - 1)] / 9;
            }
            Buffer.BlockCopy(dst, 0, planes, 0, planes.Length);
        }

        /// <summary>
        /// On Windows the handle is inherited. Mono's Process.Start closes inherited descriptors, so
        /// there the parent's copy is opened through /proc/(parent)/fd/(handle).
        /// </summary>
        private static Stream OpenPipe(string handle, PipeDirection direction)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return new AnonymousPipeClientStream(direction, handle);
            string stat = File.ReadAllText("/proc/self/stat");
            string parentPid = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1];
            return new FileStream("/proc/" + parentPid + "/fd/" + handle, FileMode.Open,
                direction == PipeDirection.In ? FileAccess.Read : FileAccess.Write);
        }
    }
}
