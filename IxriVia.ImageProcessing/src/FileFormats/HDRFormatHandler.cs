using System;
using System.IO;
using System.Text;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.FileFormats
{
    /// <summary>
    /// Image file format handler for High Dynamic Range images stored in RGBE.
    /// The code is based on the description on http://radsite.lbl.gov/radiance/refer/filefmts.pdf
    /// </summary>
    public class HDRFormatHandler : BitmapFileFormatHandler
    {
        private const int R = 0;
        private const int G = 1;
        private const int B = 2;
        private const int E = 3;

        private const int MINELEN = 8;
        private const int MAXELEN = 0x7FFF;

        public override string GetLoadFormats() { return "*.hdr"; }

        public override string GetSaveFormats() { return "*.hdr"; }

        /// <summary>
        /// Writes the first three planes (plane 0 for all three of a grey bitmap) as they are, in
        /// the standard -Y +X order. Scanlines 8 to 32767 pixels wide use the run-length layout,
        /// with literal runs only; other widths are written flat.
        /// </summary>
        public override void SaveToStream(Stream dest, string formatExt, PlanarBitmap bitmap)
        {
            var width = bitmap.Width;
            using (var writer = new BinaryWriter(dest, Encoding.ASCII))
            {
                writer.Write(Encoding.ASCII.GetBytes($"#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y {bitmap.Height} +X {width}\n"));
                var scanLine = new byte[width * 4];
                for (var y = 0; y < bitmap.Height; y++)
                {
                    for (var x = 0; x < width; x++)
                        ToRGBE(bitmap, x, y, scanLine, x * 4);
                    if (width < MINELEN || width > MAXELEN)
                    {
                        writer.Write(scanLine);
                        continue;
                    }
                    writer.Write(new byte[] { 2, 2, (byte)(width >> 8), (byte)(width & 255) });
                    for (var i = 0; i < 4; i++)
                        for (var j = 0; j < width; j += 128)
                        {
                            var count = Math.Min(128, width - j);
                            writer.Write((byte)count);
                            for (var k = j; k < j + count; k++)
                                writer.Write(scanLine[k * 4 + i]);
                        }
                }
            }
        }

        /// <summary>
        /// Shared exponent E = e + 128 with the largest component in [2^(e-1), 2^e), so each
        /// component is stored as value / 2^e * 256; non-positive pixels become 0.
        /// </summary>
        private static void ToRGBE(PlanarBitmap bitmap, int x, int y, byte[] dest, int offset)
        {
            var r = bitmap[R][x, y];
            var g = bitmap[bitmap.PlaneCount < 3 ? R : G][x, y];
            var b = bitmap[bitmap.PlaneCount < 3 ? R : B][x, y];
            var max = Math.Max(r, Math.Max(g, b));
            if (!(max > 1e-32f))
            {
                dest[offset + R] = dest[offset + G] = dest[offset + B] = dest[offset + E] = 0;
                return;
            }
            var expo = (int)Math.Ceiling(Math.Log(max, 2));
            if (max >= Math.Pow(2, expo)) expo++;
            var scale = 256 / Math.Pow(2, expo);
            dest[offset + R] = (byte)Math.Min(255, Math.Max(0, r * scale + 0.5));
            dest[offset + G] = (byte)Math.Min(255, Math.Max(0, g * scale + 0.5));
            dest[offset + B] = (byte)Math.Min(255, Math.Max(0, b * scale + 0.5));
            dest[offset + E] = (byte)(expo + 128);
        }

        public override void LoadFromStream(Stream source, string formatExt, PlanarBitmap bitmap, PlanarBitmap.DecodingOptions decodingOptions)
        {
            using (var reader = new BinaryReader(source, Encoding.ASCII))
            {
                var header = new string(reader.ReadChars(10));
                if (header != "#?RADIANCE") throw new Exception("Unexpected header");

                source.Position++; // Skip line break

                var attr = "";
                char c0 = '\0';
                // Loop will run until we find two consecutive line breaks (representing an empty line between the header portion and the actual information)
                char c1;
                while (true)
                {
                    c1 = c0;
                    c0 = reader.ReadChar();
                    if (c0 == '\n' && c1 == '\n') break;
                    attr += c0.ToString();
                }

                // Read the line following the header which indicates resolution.
                // This affects whether the scanlines are read and written out horizontally or vertically, as well as their order.
                // The order depends on whether the X or Y offset is positive or negative.
                // For the moment, we will assume it's in the standard -Y +X configuration, which affects the vertical scan direction.
                var line = "";
                do
                {
                    c0 = reader.ReadChar();
                    line += c0.ToString();
                } while (c0 != '\n');

                var dims = line.Split(' ');
                var width = int.Parse(dims[3]);
                var height = int.Parse(dims[1]);

                // Start decoding the actual data
                bitmap.New(width, height, 3, BitmapGammaLookup.DefaultMonitorGamma);

                var scanLine = new byte[width * 4];
                unsafe
                {
                    fixed (byte* line_p = scanLine)
                    {
                        for (var y = 0; y < height && reader.BaseStream.Position < reader.BaseStream.Length; y++)
                        {
                            Decrunch(line_p, width, reader);
                            ProcessScanLine(scanLine, y, bitmap);
                        }
                    }
                }
            }
        }

        private float ConvertComponent(int expo, int val)
        {
            return RealMath.Pow(2f, expo) * val / 256.0f;
        }

        private void ProcessScanLine(byte[] scan, int y, PlanarBitmap bitmap)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                var expo = scan[x * 4 + E] - 128;
                bitmap[R][x, y] = ConvertComponent(expo, scan[x * 4 + 0]);
                bitmap[G][x, y] = ConvertComponent(expo, scan[x * 4 + 1]);
                bitmap[B][x, y] = ConvertComponent(expo, scan[x * 4 + 2]);
            }
        }

        private unsafe void Decrunch(byte* scanLine, int len, BinaryReader reader)
        {
            if (len < MINELEN || len > MAXELEN)
            {
                OldDecrunch(scanLine, len, reader);
                return;
            }

            var i = reader.ReadByte();

            if (i != 2)
            {
                reader.BaseStream.Position--;
                OldDecrunch(scanLine, len, reader);
                return;
            }

            scanLine[G] = reader.ReadByte();
            scanLine[B] = reader.ReadByte();
            i = reader.ReadByte();

            if (scanLine[G] != 2 || (scanLine[B] & 128) != 0)
            {
                scanLine[0] = 2;
                scanLine[3] = i;
                OldDecrunch(scanLine + 4, len - 1, reader);
                return;
            }

            for (i = 0; i < 4; i++)
            {
                for (var j = 0; j < len;)
                {
                    var code = reader.ReadByte();
                    if (code > 128)
                    {
                        code &= 127;
                        if (j + code > len) throw new Exception("Run length exceeds scan line");
                        var val = reader.ReadByte();
                        while (code-- != 0)
                            scanLine[j++ * 4 + i] = val;
                    }
                    else
                    {
                        if (j + code > len) throw new Exception("Run length exceeds scan line");
                        while (code-- != 0)
                            scanLine[j++ * 4 + i] = reader.ReadByte();
                    }
                }
            }
        }

        private unsafe void OldDecrunch(byte* scanLine, int len, BinaryReader reader)
        {
            int rshift = 0;
            var start = scanLine;

            while (len > 0)
            {
                scanLine[R] = reader.ReadByte();
                scanLine[G] = reader.ReadByte();
                scanLine[B] = reader.ReadByte();
                scanLine[E] = reader.ReadByte();

                if (scanLine[R] == 1 && scanLine[G] == 1 && scanLine[B] == 1)
                {
                    if (scanLine == start) throw new Exception("Run without preceding pixel");
                    if ((scanLine[E] << rshift) > len) throw new Exception("Run length exceeds scan line");
                    for (int i = scanLine[E] << rshift; i > 0; i--)
                    {
                        scanLine[R] = scanLine[R - 4];
                        scanLine[G] = scanLine[G - 4];
                        scanLine[B] = scanLine[B - 4];
                        scanLine[E] = scanLine[E - 4];
                        scanLine += 4; len--;
                    }
                    rshift += 8;
                }
                else
                {
                    scanLine += 4;
                    len--;
                    rshift = 0;
                }
            }
        }
    }
}
