/*
 * Focus stacking: merges shots of one scene into an image that favors, per pixel, the shot with
 * the most local contrast. Both methods convert each source to a grayscale plane and rate a square
 * window around each pixel by variance over squared mean, raised to SelectionExponent.
 * WeightedAverage blends the colors of all sources by those ratings. DepthMap first turns the
 * ratings into a fractional source index per pixel, then interpolates between the two nearest
 * sources. Size, plane count and gamma are taken from the first source. ProgressCallback receives
 * progress every 63 rows and a final 100 from Apply.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Operations
{
	/// <summary>
	/// This is EXPERIMENTAL and EXTREMELY SLOW!
	/// </summary>
	public class FocusCombineOperation
	{
		public PlanarBitmap[] SrcBitmap;
		public PlanarBitmap DstBitmap;

		public enum CombineMethod { WeightedAverage, DepthMap }
		public CombineMethod Method;
		/// <summary>
		/// The window side becomes 2 * (size / 2) + 1, capped by the smaller image side, so 7 gives
		/// a 7x7 window and 8 gives 9x9.
		/// </summary>
		public int SharpnessEstimationAreaSize = 7;
		/// <summary>
		/// Larger values let the sharpest source dominate the blend more strongly.
		/// </summary>
		public double SelectionExponent = 2;
		public Action<float> ProgressCallback;


		public void Apply()
		{
			switch (Method) {
				case CombineMethod.WeightedAverage: WeightedAverageCombine(); break;
				case CombineMethod.DepthMap: DepthMapCombine(CreateDepthMapWeighted()); break;
				default: throw new NotImplementedException();
			}

			if (ProgressCallback != null)
				ProgressCallback(100);
		}

		public void OrderByName()
		{
			// Names serve as sort keys that reorder SrcBitmap alongside them. When every name is
			// null the order is left unchanged.
			var names = SrcBitmap.Select(bm => bm.Name).ToArray();
			if (names.Any(name => name != null))
				Array.Sort(names, SrcBitmap);
		}

		public void WeightedAverageCombine()
		{
			var grayStack = new BitmapPlane[SrcBitmap.Length];
			Parallel.For(0, SrcBitmap.Length, i =>
				grayStack[i] = SrcBitmap[i].ToGrayscalePlane());

			DstBitmap.New(SrcBitmap[0].Width, SrcBitmap[0].Height, SrcBitmap[0].PlaneCount, SrcBitmap[0].Gamma);

			// A result below 1, from a tiny image or a SharpnessEstimationAreaSize below 2,
			// throws.
			int halfWindow = Math.Min(Math.Min(DstBitmap.Width, DstBitmap.Height), SharpnessEstimationAreaSize) / 2;
			if (halfWindow < 1)
				throw new Exception("Focus estimation window too small");
			int count = IntMath.Sqr(halfWindow * 2 + 1);
			int progress = 0;

			Parallel.For(0, DstBitmap.Height, y => {
				// Clamping the window center shifts the window inward at borders instead of
				// shrinking it, so every window holds count samples. Example: y 0 with halfWindow
				// 3 gives yc 3 and rows 0..6.
				var yc = IntMath.EnsureRange(y, halfWindow, DstBitmap.Height - halfWindow - 1);
				var weightedSum = new double[DstBitmap.PlaneCount];

				for (int x = 0; x < DstBitmap.Width; x++) {
					var xc = IntMath.EnsureRange(x, halfWindow, DstBitmap.Width - halfWindow - 1);
					var totalWeight = 0.0;

					// The per-pixel accumulator is reused across the row, so it is cleared for
					// each pixel.
					Array.Clear(weightedSum, 0, weightedSum.Length);

					for (int stack = 0; stack < grayStack.Length; stack++) {
						double sum = 0, sqrSum = 0;
						for (int i = yc - halfWindow; i <= yc + halfWindow; i++) {
							for (int j = xc - halfWindow; j <= xc + halfWindow; j++) {
								float pval = grayStack[stack][j, i];
								sum += pval;
								sqrSum += pval * pval;
							}
						}
						double weight;
						// A window whose samples sum to 0 would divide by zero, so it gets weight
						// 0.
						if (sum > 0) {
							// The weight is variance divided by squared mean, a contrast measure
							// that does not depend on brightness.
							double squaredMean = RealMath.Sqr(sum / count);
							// Example: mean 0.5 and mean of squares 0.26 give variance 0.01, ratio
							// 0.04, and weight 0.0016 with exponent 2.
							weight = Math.Pow((sqrSum / count - squaredMean) / squaredMean, SelectionExponent);
						} else weight = 0;

						totalWeight += weight;
						for (int plane = 0; plane < weightedSum.Length; plane++)
							weightedSum[plane] += SrcBitmap[stack][plane][x, y] * weight;
					}
					// The negated test also catches NaN. Pixels with no usable weight fall back to
					// a plain average of all sources.
					if (!(totalWeight > 0)) {
						totalWeight = SrcBitmap.Length;
						for (int stack = 0; stack < SrcBitmap.Length; stack++)
							for (int plane = 0; plane < weightedSum.Length; plane++)
								weightedSum[plane] += SrcBitmap[stack][plane][x, y];
					}

					totalWeight = 1 / totalWeight;
					for (int stack = 0; stack < SrcBitmap.Length; stack++)
						for (int plane = 0; plane < weightedSum.Length; plane++)
							DstBitmap[plane][x, y] = (float)(weightedSum[plane] * totalWeight);
				}
				// progress counts finished rows, reported every 63rd row and scaled just below 100
				// so that the final 100 comes from Apply.
				if (ProgressCallback != null && Interlocked.Increment(ref progress) % 63 == 0)
					ProgressCallback(progress * 99.9f / DstBitmap.Height);
			});
		}

		/// <summary>
		/// Returns, per pixel, the weight-averaged source index. Example: weight 1 for source 0 and
		/// 3 for source 2 gives (0*1 + 2*3) / 4 = 1.5.
		/// </summary>
		public BitmapPlane CreateDepthMapWeighted()
		{
			var grayStack = new BitmapPlane[SrcBitmap.Length];
			Parallel.For(0, SrcBitmap.Length, i =>
				grayStack[i] = SrcBitmap[i].ToGrayscalePlane());
			var depthMap = new BitmapPlane(SrcBitmap[0].Width, SrcBitmap[0].Height);

			int halfWindow = Math.Min(Math.Min(depthMap.Width, depthMap.Height), SharpnessEstimationAreaSize) / 2;
			if (halfWindow < 1)
				throw new Exception("Focus estimation window too small");
			int progress = 0;

			var count = IntMath.Sqr(halfWindow * 2 + 1);
			Parallel.For(0, depthMap.Height, y => {
				var yc = IntMath.EnsureRange(y, halfWindow, depthMap.Height - halfWindow - 1);

				for (int x = 0; x < depthMap.Width; x++) {
					var xc = IntMath.EnsureRange(x, halfWindow, depthMap.Width - halfWindow - 1);
					var totalWeight = 0.0;
					var totalIndex = 0.0;

					for (int stack = 0; stack < grayStack.Length; stack++) {
						double sum = 0, sqrSum = 0;
						for (int i = yc - halfWindow; i <= yc + halfWindow; i++) {
							for (int j = xc - halfWindow; j <= xc + halfWindow; j++) {
								float pval = grayStack[stack][j, i];
								sum += pval;
								sqrSum += pval * pval;
							}
						}
						double weight;
						if (sum > 0) {
							double squaredMean = RealMath.Sqr(sum / count);
							weight = Math.Pow((sqrSum / count - squaredMean) / squaredMean, SelectionExponent);
						} else weight = 0;

						totalWeight += weight;
						totalIndex += stack * weight;
					}

					// Pixels with no contrast in any source get the middle index, such as 2 for
					// five sources.
					if (!(totalWeight > 0))
						depthMap[x, y] = grayStack.Length / 2;
					else
						depthMap[x, y] = (float)(totalIndex / totalWeight);
				}
				if (ProgressCallback != null && Interlocked.Increment(ref progress) % 63 == 0)
					ProgressCallback(progress * 99f / depthMap.Height);
			});
			return depthMap;
		}

		public void DepthMapCombine(BitmapPlane depthMap)
		{
			DstBitmap.New(SrcBitmap[0].Width, SrcBitmap[0].Height, SrcBitmap[0].PlaneCount, SrcBitmap[0].Gamma);

			Parallel.For(0, depthMap.Height, y => {
				var maxStack = SrcBitmap.Length - 1;

				for (int x = 0; x < depthMap.Width; x++) {
					// get exact stack index=(0;count)
					var stackExactIndex = depthMap[x, y];
					// Clamping keeps a depth map from outside this class within the valid source
					// indices.
					if (stackExactIndex < 0)
						stackExactIndex = 0;
					else if (stackExactIndex > maxStack)
						stackExactIndex = maxStack;

					// Example: 1.5 blends sources 1 and 2 half and half. At maxStack both indices
					// are the same source.
					var stackLower = (int)stackExactIndex;
					int stackHigher;
					if (stackLower == maxStack)
						stackHigher = stackLower;
					else stackHigher = stackLower + 1;

					var stackUpperWeight = stackExactIndex - stackLower;

					// blend all planes beetween stacks
					for (int plane = 0; plane < DstBitmap.PlaneCount; plane++)
						DstBitmap[plane][x, y] =
							(SrcBitmap[stackLower][plane][x, y] * (1 - stackUpperWeight) +
							SrcBitmap[stackHigher][plane][x, y] * stackUpperWeight);
				}
			});
		}
	}
}
