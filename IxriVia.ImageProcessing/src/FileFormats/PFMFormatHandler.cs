/*
 * Reads and writes Portable Float Map images: text lines for the type, the size and the scale,
 * then raw 32-bit floats with rows stored bottom to top and plane values interleaved per pixel.
 * Loading picks three planes for "PF" and one for "Pf", and takes the byte order from the sign of
 * the scale.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace IxriVia.ImageProcessing.FileFormats
{
    public class PFMFormatHandler : BitmapFileFormatHandler
    {
        public override string GetLoadFormats() { return "*.pfm"; }

        public override string GetSaveFormats() { return "*.pfm"; }


        /// <summary>
        /// Consumes bytes up to and including the first separator, LF or CR, none of which are
        /// returned; the default separator 0 also ends a line at a NUL byte.
        /// </summary>
        private string ReadLine(BinaryReader reader, byte separator = 0)
        {
            var line = "";
            while (true)
            {
                var val = reader.ReadByte();
                if (val == separator || val == '\n' || val == '\r') break;
                line += ((char)val).ToString();
            }
            return line;
        }

        public override void LoadFromStream(Stream source, string formatExt, PlanarBitmap bitmap, PlanarBitmap.DecodingOptions decodingOptions)
        {
            using (var reader = new BinaryReader(source))
            {
                int planeCount;
                var str = ReadLine(reader);
                if (str == "PF") planeCount = 3;
                else if (str == "Pf") planeCount = 1;
                else throw new System.Exception("Unexpected header");

                // Width ends at the space and height at the line end, so "640 480" gives 640 and
                // 480.
                str = ReadLine(reader, (byte)' ');
                var width = int.Parse(str);

                str = ReadLine(reader);
                var height = int.Parse(str);

                str = ReadLine(reader); // Scale line: a positive scale marks big-endian floats
                // Only a scale starting with "-", such as "-1.0", means little-endian.
                var bigEndian = !str.StartsWith("-");

                bitmap.New(width, height, planeCount, BitmapGammaLookup.DefaultMonitorGamma);
                // The first stored row lands at y = height - 1.
                for (var y = height - 1; y >= 0; y--)
                    for (var x = 0; x < width; x++)
                        for (var c = 0; c < planeCount; c++)
                            bitmap[c][x, y] = bigEndian ? BitConverter.ToSingle(reader.ReadBytes(4).Reverse().ToArray(), 0) : reader.ReadSingle();
            }
        }

        /// <summary>
        /// Writes the values as they are, little-endian (scale -1), bottom row first: "PF" with
        /// the first three planes, or "Pf" with plane 0 of a bitmap with fewer planes.
        /// </summary>
        public override void SaveToStream(Stream dest, string formatExt, PlanarBitmap bitmap)
        {
            var planeCount = bitmap.PlaneCount >= 3 ? 3 : 1;
            using (var writer = new BinaryWriter(dest))
            {
                // For a 4x2 colour bitmap the header is "PF\n4 2\n-1.0\n".
                writer.Write(Encoding.ASCII.GetBytes($"{(planeCount == 3 ? "PF" : "Pf")}\n{bitmap.Width} {bitmap.Height}\n-1.0\n"));
                for (var y = bitmap.Height - 1; y >= 0; y--)
                    for (var x = 0; x < bitmap.Width; x++)
                        for (var c = 0; c < planeCount; c++)
                            writer.Write(bitmap[c][x, y]);
            }
        }
    }
}
