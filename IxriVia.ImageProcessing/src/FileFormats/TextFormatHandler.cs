/*
 * Stores a bitmap as text, one image row per line, with values in invariant culture. Saving writes
 * every plane in turn, so a three-plane 4x2 bitmap gives six lines. Loading always builds one
 * plane with gamma 1.0, so that file would come back as a single 4x6 plane.
 */
using System;
using System.IO;

namespace IxriVia.ImageProcessing.FileFormats
{
    public class TextFormatHandler : BitmapFileFormatHandler
    {
        public override string GetLoadFormats() { return "*.txt;*.csv"; }

        public override string GetSaveFormats() { return "*.txt"; }

        public override void SaveToStream(Stream dest, string formatExt, PlanarBitmap bitmap)
        {
            var width = bitmap.Width;
            var height = bitmap.Height;

            using (var writer = new StreamWriter(dest))
            {
                for (int p = 0; p < bitmap.PlaneCount; p++)
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                            writer.Write($"{bitmap[p][x, y].ToString(System.Globalization.CultureInfo.InvariantCulture)} ");
                        writer.WriteLine();
                    }
            }
        }

        public override void LoadFromStream(Stream source, string formatExt, PlanarBitmap bitmap, PlanarBitmap.DecodingOptions decodingOptions)
        {
            using (var reader = new StreamReader(source))
            {
                var width = 0;
                // Count lines to get height
                var height = 0;
                // Height is the count of lines before the first empty line or the end of the
                // stream.
                while (true)
                {
                    var l = reader.ReadLine();
                    if (l == "") break;

                    height++;
                    if (reader.EndOfStream) break;
                }

                // The reader has buffered ahead, so the stream must be seekable and the buffer
                // dropped before rereading from the start.
                source.Position = 0;
                reader.DiscardBufferedData();

                for (int y = 0; y < height; y++)
                {
                    // Space, semicolon and comma all separate values, so "0.5;1 2" yields three.
                    string[] e = reader.ReadLine().Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (y == 0)
                    {
                        // Only the first row sets the width; extra values on later rows are
                        // ignored.
                        for (int x = 0; x < e.Length && !string.IsNullOrWhiteSpace(e[x]); x++)
                            width++;

                        bitmap.New(width, height, 1, 1.0f);
                    }

                    for (int x = 0; x < width; x++)
                        bitmap[0][x, y] = float.Parse(e[x].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
