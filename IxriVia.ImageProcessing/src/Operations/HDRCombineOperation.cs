/*
 * Merges an exposure bracket into one high-range image. Apply sorts the sources from dark to
 * bright and optionally aligns them to the middle one. It switches them to linear gamma and fits a
 * tone curve per source that maps its 8-bit levels to the middle source's levels. With no
 * DstBitmap it rewrites each source through its curve. Otherwise it blends all sources into
 * DstBitmap, weighting mid-tone pixels most, and restores the original gamma there. The sources
 * are changed in place: order, gamma and, without a destination, pixel values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using IxriVia.Mathematics.Optimization;

namespace IxriVia.ImageProcessing.Operations
{
	public class HDRCombineOperation
	{
		public PlanarBitmap[] SrcBitmap;
		public PlanarBitmap DstBitmap;
		bool AutoAlign;

		public void Apply()
		{
			OrderByBrightness();
			// Five sources give index 2; four give 2, the brighter of the middle pair.
			int center = SrcBitmap.Length / 2;

			// align images
			if (AutoAlign) {
				var reference = new[] { SrcBitmap[center], null, null, null, null, null, null, null, null, null, };
				for (int i = 0; i < SrcBitmap.Length; i++)
					if (i != center)
						RegistrationOperation.AlignImage(new[] { SrcBitmap[i], null, null, null, null, null, null, null, null, null }, reference);
			}

			var gamma = SrcBitmap[0].Gamma;
			if (gamma != 1) {
				// Curves and blending work on linear values, so gamma-encoded sources are
				// converted in place first.
				Parallel.For(0, SrcBitmap.Length, i => SrcBitmap[i].SetGamma(1, true));
			}

			// create curves
			var curves = new float[SrcBitmap.Length][];
			Parallel.For(0, SrcBitmap.Length, i =>
				curves[i] = EstimateMapping(SrcBitmap[i], SrcBitmap[center]));

			// combine images
			if (DstBitmap == null)
				Parallel.For(0, SrcBitmap.Length, i => RemapImage(SrcBitmap[i], curves[i]));
			else {
				CombineImagesDebevec(curves);
				if (gamma != 1)
					DstBitmap.SetGamma(gamma, true);
			}
		}

		public void OrderByBrightness()
		{
			var brightness = new Dictionary<PlanarBitmap, float>();

			Parallel.ForEach(SrcBitmap, bm => {
				// Brightness is the sum of every pixel on every plane. The dictionary is locked
				// because ForEach writes it from several threads.
				float sum = bm.Planes.Sum(p => p.Sum());
				lock (brightness)
					brightness[bm] = sum;
			});

			Array.Sort(SrcBitmap, (a, b) => brightness[a].CompareTo(brightness[b]));
		}

		private float[] EstimateMapping(PlanarBitmap target, PlanarBitmap source)
		{
			// The reference maps to itself, so it gets the identity curve i / 255.
			if (target == source) {
				var identity = new float[256];
				for (int i = 0; i < 256; i++)
					identity[i] = i / 255f;
				return identity;
			}

			var histogram = new int[256, 256];
			// Builds a joint histogram of 8-bit level pairs, target against reference, over all
			// planes. Levels below 5 or above 250 are skipped so near-black and near-white pixels
			// do not bend the fit.
			for (int plane = 0; plane < target.PlaneCount; plane++)
				for (int y = 0; y < target.Height; y++)
					for (int x = 0; x < target.Width; x++) {
						var xx = IntMath.EnsureRange(IntMath.Round(target[plane][x, y] * 255), 0, 255);
						var yy = IntMath.EnsureRange(IntMath.Round(source[plane][x, y] * 255), 0, 255);

						if (xx >= 5 && xx <= 250 && yy >= 5 && yy <= 250)
							histogram[xx, yy]++;
					}

			int max = 0;
			for (int i = 0; i < 256; i++)
				for (int j = 0; j < 256; j++)
					max = Math.Max(max, histogram[i, j]);
			// Only pairs counted more than a twentieth of the fullest bin are kept, weighted by
			// their counts.
			int thres = max / 20;

			var xvec = new double[65536];
			var yvec = new double[65536];
			var weights = new double[65536];
			int cnt = 0;
			for (int xx = 0; xx < 256; xx++)
				for (int yy = 0; yy < 256; yy++)
					if (histogram[xx, yy] > thres) {
						xvec[cnt] = xx;
						yvec[cnt] = yy;
						weights[cnt] = histogram[xx, yy];
						cnt++;
					}
			Array.Resize(ref xvec, cnt);
			Array.Resize(ref yvec, cnt);
			Array.Resize(ref weights, cnt);

			var par = new[] { 1.0, 1.0, 1.0 };
			// The model is 255 * (p0 * (t / 255)^p1)^p2, fitted from p = (1, 1, 1); the identity
			// curve is its starting point.
			var fun = new Func<double, double[], double>((t, p) =>
				(RealMath.Pow(p[0] * RealMath.Pow(t / 255, p[1]), p[2])) * 255);
			CurveFitting.OptimizeCurveParams(xvec, yvec, weights, par, fun, 0.05, 2000, 1e-6);

			var ret = new float[256];
			for (int i = 0; i < 256; i++)
				ret[i] = RealMath.EnsureRange((float)(fun(i, par) / 255), 0, 10);
			return ret;
		}

		private void RemapImage(PlanarBitmap target, float[] curve)
		{
			for (int plane = 0; plane < target.PlaneCount; plane++)
				for (int y = 0; y < target.Height; y++)
					for (int x = 0; x < target.Width; x++) {
						var xx = IntMath.EnsureRange(IntMath.Round(target[plane][x, y] * 255), 0, 255);
						target[plane][x, y] = curve[xx];
					}
		}

		private void CombineImagesDebevec(float[][] curves)
		{
			DstBitmap.New(SrcBitmap[0].Width, SrcBitmap[0].Height, SrcBitmap[0].PlaneCount, SrcBitmap[0].Gamma);

			Parallel.For(0, DstBitmap.Height, y => {
				var exposures = new float[SrcBitmap.Length];

				for (int x = 0; x < DstBitmap.Width; x++) {
					// calculate exposure via active regions
					float totalExposure = 0;
					for (int i = 0; i < SrcBitmap.Length; i++) {
						float bias = 0;
						for (int plane = 0; plane < DstBitmap.PlaneCount; plane++)
							bias += SrcBitmap[i][plane][x, y];

						// The weight is 0.55 - |mean - 0.5|: a mean of 0.5 gives 0.55, and 0 or 1
						// gives 0.05, so clipped pixels still count a little.
						totalExposure += exposures[i] = 0.55f - Math.Abs(bias / DstBitmap.PlaneCount - 0.5f);
					}

					// combine planes
					for (int plane = 0; plane < DstBitmap.PlaneCount; plane++) {
						float pixel = 0;
						for (int i = 0; i < SrcBitmap.Length; i++)
							pixel += curves[i][IntMath.EnsureRange(IntMath.Round(SrcBitmap[i][plane][x, y] * 255), 0, 255)] * exposures[i];

						DstBitmap[plane][x, y] = pixel / totalExposure;
						// An infinite result is replaced by 1.
						if (float.IsInfinity(DstBitmap[plane][x, y]))
							DstBitmap[plane][x, y] = 1f;
					}
				}
			});
		}
	}
}
