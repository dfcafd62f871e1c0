/*
 * Sharpens by warping pixels along edge gradients. A Sobel edge map of the grayscale image is
 * cached, smoothed and scaled, and Sobel gradients of that map become horizontal and vertical
 * displacement maps. The base DisplacementMapOperation.Apply then applies these maps. In EdgeMap
 * mode, the scaled edge map itself goes to DstBitmap instead. SourceChanged drops the cache, so
 * the next Apply rebuilds it.
 */
using System.Threading.Tasks;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Operations
{
  public class WarpSharpFilterOperation : DisplacementMapOperation
  {
    private BitmapPlane _rawEdgeMap;
    private FIRFilterOperation _vertFilter;
    private FIRFilterOperation _horzFilter;

    public float DisplacementScale = 1;
    public float EdgeMapSmoothing = 1;
    public float MaxDisplacement = float.PositiveInfinity;

    public override void SourceChanged()
    {
      _rawEdgeMap = null;
    }

    /// <summary>
    /// Creates filters and maps on first use; the displacement maps hold the raw Sobel responses as
    /// scratch until Apply overwrites them.
    /// </summary>
    protected BitmapPlane PrepareRawEdgeMap(PlanarBitmap srcBitmap)
    {
      if (VertDisplacementMap == null) VertDisplacementMap = new BitmapPlane();
      if (HorzDisplacementMap == null) HorzDisplacementMap = new BitmapPlane();
      if (_vertFilter == null)
        _vertFilter = new FIRFilterOperation
        {
          Kernel = TextureGenerator.SobelOperatorVert()
        };

      if (_horzFilter == null)
        _horzFilter = new FIRFilterOperation
        {
          Kernel = TextureGenerator.SobelOperatorHorz()
        };

      if (_rawEdgeMap == null)
      {
        // Make the L channel 
        var lChannel = ColorExtensions.ToGrayscalePlane(srcBitmap, false, null);
        _horzFilter.Apply(lChannel, HorzDisplacementMap);
        _vertFilter.Apply(lChannel, VertDisplacementMap);

        _rawEdgeMap = EdgeDetectFilter.CreateEdgeMap(HorzDisplacementMap, VertDisplacementMap);
      }

      return _rawEdgeMap;
    }

    public OperationType Operation;

    public enum OperationType
    {
      WarpSharp,
      EdgeMap
    }

    public override void Apply()
    {
      PlanarBitmap srcMapBitmap = SrcBitmap;
      if (srcMapBitmap == null) srcMapBitmap = DstBitmap;

      PrepareRawEdgeMap(srcMapBitmap);
      // Works on a copy, so smoothing and scaling leave the cache untouched.
      var scaledEdgeMap = new BitmapPlane(_rawEdgeMap);
      scaledEdgeMap.IIRSmooth(EdgeMapSmoothing);

      if (Operation == OperationType.EdgeMap)
      {
        scaledEdgeMap.Mult(DisplacementScale);
        DstBitmap.Assign(scaledEdgeMap.ToPlanarBitmap(srcMapBitmap.PlaneCount));
        return;
      }
      else scaledEdgeMap.Mult(-DisplacementScale);

      // The horizontal and vertical maps are independent, each written by one branch.
      Parallel.Invoke(() =>
      {
        _horzFilter.Apply(scaledEdgeMap, HorzDisplacementMap);

        // Skipped while the limit is at least the map width, as with the default infinity.
        if (MaxDisplacement < HorzDisplacementMap.Width)
          HorzDisplacementMap.EnsureRange(-MaxDisplacement, MaxDisplacement);

        // limit the deltas to 1 so we get "companading" instead of pixel swapping
        Parallel.For(0, HorzDisplacementMap.Height, y =>
        {
          var width = HorzDisplacementMap.Width;

          unsafe
          {
            fixed (float* pMap = &HorzDisplacementMap.Elements[y, 0])
            {
              // A negative value may lie at most 1 below its left neighbour, e.g. 0, -5 becomes 0,
              // -1. The backward pass limits positive values against the right neighbour the same
              // way.
              for (int x = 1; x < width; x++)
              {
                float* pCur = &pMap[x];
                if (*pCur < 0 && *pCur < *(pCur - 1) - 1) *pCur = *(pCur - 1) - 1;
              }

              for (int x = width - 2; x >= 0; x--)
              {
                float* pCur = &pMap[x];
                if (*pCur > 0 && *pCur > *(pCur + 1) + 1) *pCur = *(pCur + 1) + 1;
              }
            }
          }
        });
      }, () =>
      {
        _vertFilter.Apply(scaledEdgeMap, VertDisplacementMap);

        if (MaxDisplacement < VertDisplacementMap.Height)
          VertDisplacementMap.EnsureRange(-MaxDisplacement, MaxDisplacement);

        Parallel.For(0, VertDisplacementMap.Width, col =>
        {
          var width = VertDisplacementMap.Width;
          var height = VertDisplacementMap.Height;
          unsafe
          {
            // Elements is a rectangular array stored row by row, so a step of width moves one row
            // down this column.
            fixed (float* pMap = &VertDisplacementMap.Elements[0, col])
            {
              for (int y = 1; y < height; y++)
              {
                float* pCur = &pMap[y * width];
                if (*pCur < 0 && *pCur < *(pCur - width) - 1) *pCur = *(pCur - width) - 1;
              }

              for (int y = height - 2; y >= 0; y--)
              {
                float* pCur = &pMap[y * width];
                if (*pCur > 0 && *pCur > *(pCur + width) + 1) *pCur = *(pCur + width) + 1;
              }
            }
          }
        });
      });

      base.Apply();
    }
  }
}
