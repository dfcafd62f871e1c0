/*
 * Finds an embedded JPEG frame by scanning at most the first mebibyte after the current position
 * for the bytes FF D8 FF E0, then hands the stream from that marker onward to the System.Drawing
 * decoder. The match state is a count of how many marker bytes have been seen in a row. If a
 * decode throws, it is ignored and scanning resumes just after the marker, so the first frame that
 * decodes is the one loaded.
 */
using System;
using System.IO;

namespace IxriVia.ImageProcessing.FileFormats
{
    public class MJPEGFormatHandler : BitmapFileFormatHandler
    {
        readonly byte[] Header = { 0xff, 0xd8, 0xff, 0xe0 };

        public override string GetLoadFormats() { return "*.mov"; }

        public override void LoadFromStream(Stream source, string formatExt, PlanarBitmap bitmap, PlanarBitmap.DecodingOptions decodingOptions)
        {
            // The cap bounds only the scan: 1048576 bytes, or fewer if less of the stream remains.
            long streamLength = Math.Min(source.Length - source.Position, 1024 * 1024);

            using (var reader = new BinaryReader(source))
            {
                var count = 0;
                while (streamLength > 0)
                {
                    var val = reader.ReadByte(); streamLength--;
                    if (val == Header[count])
                    {
                        count++;
                        if (count == 4)
                        {
                            var startPos = source.Position;
                            // Step back over the four marker bytes so the copied frame begins with
                            // them.
                            source.Position = startPos - 4;
                            try
                            {
                                // The decoder takes a stream that starts at the frame.
                                var frame = new MemoryStream();
                                source.CopyTo(frame);
                                bitmap.Assign(new System.Drawing.Bitmap(frame));
                                source.Position = startPos;
                                return;
                            }
                            catch { }
                            source.Position = startPos;
                            count = 0;
                        }
                    }
                    else if (count == 3 && val == Header[1])
                        count = 2;
                    else count = val == Header[0] ? 1 : 0;
                }
                throw new Exception("No image found in stream");
            }
        }
    }
}
