/*
 * Enlarges an image with a native pixel-art scaler. The source is packed into a 32-bit linear
 * bitmap, optionally with an alpha plane. It then passes repeatedly through an xBR or HQx filter
 * of factor 2, 3 or 4, each pass reading the previous output, until both sides reach NewWidth and
 * NewHeight. The result is copied into DstBitmap and, on overshoot, shrunk to the exact size by a
 * Lanczos resize.
 */
using System;
using System.Runtime.InteropServices;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Operations
{
  /// <summary>
  /// https://github.com/libretro/common-shaders/blob/master/xbr/shaders/xbr-lv2.slang
  /// port from https://github.com/libretro/parallel-n64/blob/master/mupen64plus-core/src/api/video_plugin.c#L387
  /// </summary>
  public class XBRResizeWrapperOperation : AbstractResizeOperation
  {
    public enum ScaleAlgorithm
    {
      XBR,
      HQX
    }

    /// <summary>
    /// Sequential layout keeps field order for the native side, which receives these structs by
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct xbr_data
    {
      /// <summary>
      /// 16777216 ints (64 MiB) held inline, so every instance carries this table; it is passed to
      /// xbr_init_data and each filter call.
      /// </summary>
      public fixed int rgbtoyuv[16777216];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct xbr_params
    {
      public int* input;
      public int* output;
      public int inWidth;
      public int inHeight;
      /// <summary>
      /// Pitches are in bytes, taken from BytesPerLine.
      /// </summary>
      public int inPitch;
      public int outPitch;
      public xbr_data* data;
    }

    private const string DllName = "libxbr.dll";

    // call once to initialize
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
      ExactSpelling = false)]
    private static extern unsafe void xbr_init_data(xbr_data* data);

    // xBR filter (preserving all edges, removing jaggies)
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
      ExactSpelling = false)]
    private static extern unsafe void xbr_filter_xbr2x(xbr_params* ctx);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
      ExactSpelling = false)]
    private static extern unsafe void xbr_filter_xbr3x(xbr_params* ctx);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
      ExactSpelling = false)]
    private static extern unsafe void xbr_filter_xbr4x(xbr_params* ctx);

    // HQx filter (preserving sharp edges and details)
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
      ExactSpelling = false)]
    private static extern unsafe void xbr_filter_hq2x(xbr_params* ctx);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
      ExactSpelling = false)]
    private static extern unsafe void xbr_filter_hq3x(xbr_params* ctx);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
      ExactSpelling = false)]
    private static extern unsafe void xbr_filter_hq4x(xbr_params* ctx);

    /// <summary>
    /// Pinned with fixed for the duration of each native call.
    /// </summary>
    private xbr_data _xbr_data;

    public ScaleAlgorithm Algorithm;
    public BitmapPlane SrcAlphaPlane;

    public override unsafe void Apply()
    {
      var src = GetSource();
      var linearBitmap = src.GetLinearBitmap();

      if (SrcAlphaPlane != null)
      {
        // Writes the alpha plane into the pixel data through GetPixels with byte offset 3 and a
        // 4-byte step, before any scaling.
        fixed (int* pBitmap = linearBitmap.Map)
          SrcAlphaPlane.GetPixels((byte*) pBitmap, 3, 4, linearBitmap.BytesPerLine,
            new ROI(0, linearBitmap.Width - 1, 0, linearBitmap.Height), src.GammaLUT);
      }

      while (linearBitmap.Width < NewWidth || linearBitmap.Height < NewHeight)
      {
        // The factor is the larger per-axis ratio rounded up, capped at 4. The loop runs only
        // while a side is too small, so it is at least 2. Example: 100x80 to 350x200 gives max(4,
        // 3) = 4, i.e. 400x320, later reduced by Lanczos; 100 to 1000 wide takes 4x, then 3x, to
        // 1200.
        var xbr_scale = Math.Min(4, Math.Max((int) Math.Ceiling((double) NewWidth / linearBitmap.Width),
          (int) Math.Ceiling((double) NewHeight / linearBitmap.Height)));

        var intermediateMap =
          new LinearBitmap32(linearBitmap.Width * xbr_scale, linearBitmap.Height * xbr_scale);

        // The pointers are valid only inside these fixed blocks, since the buffers are pinned only
        // there.
        fixed (xbr_data* data = &_xbr_data)
        {
          // The table is filled again on every pass.
          xbr_init_data(data);
          fixed (int* pInput = linearBitmap.Map)
          {
            fixed (int* pOutput = intermediateMap.Map)
            {
              var config = new xbr_params();
              config.input = pInput;
              config.output = pOutput;
              config.inWidth = linearBitmap.Width;
              config.inHeight = linearBitmap.Height;
              config.inPitch = linearBitmap.BytesPerLine;
              config.outPitch = intermediateMap.BytesPerLine;
              config.data = data;
              if (Algorithm == ScaleAlgorithm.XBR)
              {
                if (xbr_scale == 2)
                  xbr_filter_xbr2x(&config);
                else if (xbr_scale == 3)
                  xbr_filter_xbr3x(&config);
                else if (xbr_scale == 4)
                  xbr_filter_xbr4x(&config);
                else
                  throw new System.NotImplementedException();
              }
              else
              {
                // The HQx algorithm is only available in x2, x3, and x4 variations 
                if (xbr_scale == 2)
                  xbr_filter_hq2x(&config);
                else if (xbr_scale == 3)
                  xbr_filter_hq3x(&config);
                else if (xbr_scale == 4)
                  xbr_filter_hq4x(&config);
                else
                  throw new System.NotImplementedException();
              }
            }
          }
        }

        // The filters take a previous result as the new source data 
        linearBitmap = intermediateMap;
      }

      // The second argument is true only when an alpha plane was packed in.
      DstBitmap.Assign(linearBitmap, SrcAlphaPlane != null);

      // Also covers a source already at least as large as the target, where no filter pass ran.
      if (DstBitmap.Width > NewWidth || DstBitmap.Height > NewHeight)
      {
        new ResizeLanczosOperation {NewWidth = NewWidth, NewHeight = NewHeight, DstBitmap = DstBitmap}.Apply();
      }
    }
  }
}
