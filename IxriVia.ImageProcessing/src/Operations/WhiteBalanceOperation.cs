using System;
using System.Threading.Tasks;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Operations
{
  /// <summary>
  /// Applies a white balance correction to make the image look natural.
  /// </summary>
  /// <remarks>
  /// Works by shifting the image histogram so that it's mean falls into the middle of the histogram.
  /// To make the correction more robust to local effects, the mean can be obtained from a selection, marked by
  /// the SelectionMask and given into this operation by setting the PlaneMean.
  /// </remarks>
  public class WhiteBalanceOperation : InPlaceBitmapOperation
  {
    public BitmapPlane SelectionMask;
    public float[] PlaneMean;
    public float BreakOff = 1;
    public float Amount = 1;

    public override void SourceChanged()
    {
      if (SelectionMask != null)
        PlaneMean = null;
    }

    /// <summary>
    /// Assumes at least three planes, and uses only the first three.
    /// </summary>
    public override void Apply()
    {
      if (SrcBitmap != null)
        DstBitmap.Assign(SrcBitmap);

      if (PlaneMean == null)
      {
        PlaneMean = new float[3];
        Parallel.For(0, 3, plane => { PlaneMean[plane] = DstBitmap.Planes[plane].GetMeanValue(SelectionMask); });
      }

      // Each plane is scaled by grey/planeMean. For example, means (0.6,0.4,0.5) give grey 0.5 and
      // scales (0.83,1.25,1.0) at Amount 1.
      var mean = (PlaneMean[0] + PlaneMean[1] + PlaneMean[2]) / 3;
      if (mean <= 0) return;

      Parallel.For(0, 3, plane =>
      {
        var scale = RealMath.Interpolate(1, mean / Math.Max(0.001f, PlaneMean[plane]), Amount);

        var breakOff = BreakOff;
        // Below breakOff, values are scaled. Above it, values blend linearly back to 1 at 1, so
        // highlights are not clipped. Values at or outside 0..1 pass through unchanged.
        if (breakOff < 1)
        {
          DstBitmap.Planes[plane].ProcessElementWise(i =>
          {
            if (i <= 0 || i >= 1) return i;
            return Math.Min(1,
              i <= breakOff ? i * scale : RealMath.Interpolate(breakOff * scale, 1, i, breakOff, 1));
          });
        }
        else
        {
          DstBitmap.Planes[plane].Mult(scale);
        }
      });
    }
  }
}
