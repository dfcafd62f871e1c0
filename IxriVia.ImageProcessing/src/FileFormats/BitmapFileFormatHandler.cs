/*
 * Subclasses override the stream methods to decode or encode a PlanarBitmap. The file methods wrap
 * them: they open the file, derive the format key from its extension, and dispose the stream when
 * the call returns.
 */
using System.IO;

namespace IxriVia.ImageProcessing.FileFormats
{
  /// <summary>
  /// Base class for reading and writing planar bitmaps from and to various file formats
  /// </summary>
  public abstract class BitmapFileFormatHandler
  {
    /// <summary>
    /// Returns null here; a handler that can read formats overrides it.
    /// </summary>
    public virtual string GetLoadFormats()
    {
      return null;
    }

    public virtual string GetSaveFormats()
    {
      return null;
    }

    public virtual void LoadFromStream(Stream source, string formatExt, PlanarBitmap bitmap,
      PlanarBitmap.DecodingOptions decodingOptions)
    {
      throw new System.NotImplementedException();
    }

    public virtual void SaveToStream(Stream dest, string formatExt, PlanarBitmap bitmap)
    {
      throw new System.NotImplementedException();
    }

    /// <summary>
    /// The format key is the lower-cased extension with its leading dot, e.g. "Photo.PNG" gives
    /// ".png", so stream overrides compare against such names.
    /// </summary>
    public virtual void LoadFromFile(string fileName, PlanarBitmap bitmap, PlanarBitmap.DecodingOptions decodingOptions)
    {
      using (var s = new FileStream(fileName, FileMode.Open, FileAccess.Read))
        LoadFromStream(s, Path.GetExtension(fileName).ToLower(), bitmap, decodingOptions);
    }

    public virtual void SaveToFile(string fileName, PlanarBitmap bitmap)
    {
      // FileMode.Create truncates an existing file before the handler writes.
      using (var dest = new FileStream(fileName, FileMode.Create, FileAccess.Write))
        SaveToStream(dest, Path.GetExtension(fileName).ToLower(), bitmap);
    }
  }
}
