using System.IO;
using IxriVia.ImageProcessing.Operations;

namespace IxriVia.ImageProcessing.FileFormats
{
    /// <summary>
    /// Handler for CR-2 images (RAW format for Canon cameras).
    ///
    /// The handler relies on information stored in the CR-2 itself to figure out the meaning of the decoded data:
    /// * No actual decoding of RAW data is done - the embedded full-resolution JPEG thumbnail is extracted and decoded using the standard JPEG decoder in .NET
    /// * Rotational orientation information is read from the CR-2's embedded EXIF information and corrected for
    ///
    /// For this operation, the handler needs to act as a reader for TIFF files first, and will then call on the standard JPEG handler for the data itself.
    /// </summary>
    public class CR2FormatHandler : BitmapFileFormatHandler
    {
        public override string GetLoadFormats() { return "*.cr2";  }

        public override void LoadFromStream(Stream source, string formatExt, PlanarBitmap bitmap, PlanarBitmap.DecodingOptions decodingOptions)
        {
            System.Drawing.Bitmap tmpBitmap = null;
            int orientation = 1;

            using (var reader = new BinaryReader(source))
            {
                if (reader.ReadByte() == 'I' && reader.ReadByte() == 'I' && reader.ReadInt16() == 42)
                {
                    int nextIFDOffset = reader.ReadInt32();
                    while (nextIFDOffset > 0)
                    {
                        int tmpLinearSize = 0;
                        int tmpJPEGOffset = 0;
                        int tmpWidth = 0;
                        int tmpHeight = 0;
                        int tmpCompression = -1;

                        source.Position = nextIFDOffset;

                        var numDirEntries = reader.ReadInt16();
                        for (int entryNo = 0; entryNo < numDirEntries; entryNo++)
                        {
                            var dirTag = reader.ReadInt16();
                            reader.ReadInt16();
                            reader.ReadInt32();
                            var dirPayload = reader.ReadInt32();

                            switch (dirTag)
                            {
                                case 0x100: tmpWidth = dirPayload; break;
                                case 0x101: tmpHeight = dirPayload; break;
                                case 0x103: tmpCompression = dirPayload; break;
                                case 0x111: tmpJPEGOffset = dirPayload; break;
                                case 0x112: orientation = dirPayload; break;
                                case 0x117: tmpLinearSize = dirPayload; break;
                            }
                        }
                        if (tmpLinearSize > 0 && tmpJPEGOffset > 0 && tmpWidth > 0 && tmpHeight > 0 && tmpCompression >= 0)
                        {
                            if (tmpCompression == 6)
                            {
                                // Actual JPEG data can be found at the given offset - Decode it
                                source.Position = tmpJPEGOffset;
                                var imgData = new byte[tmpLinearSize];
                                source.Read(imgData, 0, tmpLinearSize);
                                tmpBitmap = new System.Drawing.Bitmap(new MemoryStream(imgData));
                            }
                            else
                            {
                                // Not JPEG compressed - decode the file directly, from a copy that outlives the reader
                                source.Position = 0;
                                tmpBitmap = new System.Drawing.Bitmap(new MemoryStream(reader.ReadBytes((int)source.Length)));
                            }
                            break;
                        }
                        nextIFDOffset = reader.ReadInt32();
                    }
                }
            }

            if (tmpBitmap == null)
                throw new System.Exception("Unsupported file format");

            bitmap.Assign(tmpBitmap);
            tmpBitmap.Dispose();

            switch (orientation)
            {
                case 6: bitmap.RotateDeg(270.0); break;
                case 8: bitmap.RotateDeg(90.0); break;
            }
        }
    }
}
