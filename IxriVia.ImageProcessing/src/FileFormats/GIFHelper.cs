/*
 * Makes an animated GIF repeat endlessly. The WPF encoder writes the GIF to memory, and a
 * loop-control extension block is spliced in after the first 13 bytes. The result then replaces
 * the target file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace IxriVia.ImageProcessing.FileFormats
{
  public class GIFHelper
  {
    public static void SaveToLoopingGif(GifBitmapEncoder encoder, string fileName)
    {
      using (var ms = new MemoryStream())
      {
        encoder.Save(ms);

        var buf = ms.ToArray();
        byte[] netscapeBlock =
        {
          0x21, 0xff, 0x0B, // Extension block
          0x4e, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50, 0x45, 0x32, 0x2e, 0x30, // NETSCAPE2.0 header
          3, // Length of netscape appdata
          1, // Always 1
          0, 0, // Loop forever value, 0 for "always loop"
          0 // Block terminator
        };

        var newBuf = new List<byte>();
        newBuf.AddRange(buf.Take(13));
        newBuf.AddRange(netscapeBlock);
        // The encoded bytes after the inserted block follow unchanged.
        newBuf.AddRange(buf.Skip(13));

        File.WriteAllBytes(fileName, newBuf.ToArray());
      }
    }
  }
}
