/*
 * Warps every plane of a source bitmap by a per-pixel offset field. SetFunctions stores two
 * displacement functions and drops any existing maps, and PrepareMapping samples functions over a
 * grid normalized to -1..+1, scaling the results to pixel offsets. Apply builds the maps from the
 * stored functions when they are missing, then defers to the base Apply. The ApplyToPlane override
 * fills a destination plane by reading the source at each pixel's position plus its stored offset,
 * with interpolation.
 */
using System;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
	public class DisplacementMapOperation : BitmapOperation, IDisplacementMapOperation
	{
		public BitmapPlane HorzDisplacementMap;
		public BitmapPlane VertDisplacementMap;

		Func<float, float, float> _dx;
		Func<float, float, float> _dy;

		public void SetFunctions(Func<float, float, float> dx, Func<float, float, float> dy)
		{
			_dx = dx;
			_dy = dy;
			// Clearing the maps makes the next Apply rebuild them from the new functions.
			HorzDisplacementMap = null;
			VertDisplacementMap = null;
		}

		public void PrepareMapping(
			Func<float, float, float> dx,
			Func<float, float, float> dy,
			int width = 0, int height = 0)
		{
			// Values below 2, including the default 0, take the source size.
			if (width < 2)
				width = GetSource().Width;
			if (height < 2)
				height = GetSource().Height;

			if (HorzDisplacementMap == null)
				HorzDisplacementMap = new BitmapPlane();
			// New is called whether or not the plane was just created, so an existing map object
			// is resized to width x height.
			HorzDisplacementMap.New(width, height);

			if (VertDisplacementMap == null)
				VertDisplacementMap = new BitmapPlane();
			VertDisplacementMap.New(width, height);

			// Example: width 5 gives hw 2 and sx 0.5, so x 0..4 maps to xx -1, -0.5, 0, 0.5, 1,
			// and a function result of 1 becomes an offset of 2 pixels.
			float hw = (width - 1) * 0.5f;
			float hh = (height - 1) * 0.5f;
			float sx = 1.0f / hw;
			float sy = 1.0f / hh;


			// Rows are filled in parallel, so dx and dy are called concurrently from several
			// threads.
			Parallel.For(0, height, y => {
				float yy = y * sy - 1;
				for (int x = 0; x < width; x++) {
					float xx = x * sx - 1;
					HorzDisplacementMap[x, y] = dx(xx, yy) * hw;
					VertDisplacementMap[x, y] = dy(xx, yy) * hh;
				}
			});
		}

		public void PrepareMapping(
			Func<float, float, float, float> dx,
			Func<float, float, float, float> dy,
			int width = 0, int height = 0)
		{
			if (width < 2)
				width = GetSource().Width;
			if (height < 2)
				height = GetSource().Height;

			if (HorzDisplacementMap == null)
				HorzDisplacementMap = new BitmapPlane();
			HorzDisplacementMap.New(width, height);

			if (VertDisplacementMap == null)
				VertDisplacementMap = new BitmapPlane();
			VertDisplacementMap.New(width, height);

			float hw = (width - 1) * 0.5f;
			float hh = (height - 1) * 0.5f;
			float sx = 1.0f / hw;
			float sy = 1.0f / hh;


			Parallel.For(0, height, y => {
				float yy = y * sy - 1;
				for (int x = 0; x < width; x++) {
					float xx = x * sx - 1;
					// This overload also passes hyp, the distance from the center in normalized
					// units: 1 at the edge midpoints and about 1.414 at the corners.
					var hyp = (float)Math.Sqrt(xx * xx + yy * yy);
					HorzDisplacementMap[x, y] = dx(xx, yy, hyp) * hw;
					VertDisplacementMap[x, y] = dy(xx, yy, hyp) * hh;
				}
			});
		}

		public override void Apply()
		{
			if (HorzDisplacementMap == null || VertDisplacementMap == null)
				PrepareMapping(_dx, _dy);

			base.Apply();
		}

		protected override unsafe void ApplyToPlane(
			BitmapPlane srcPlane,
			BitmapPlane dstPlane)
		{
			// The output takes the map size, not the source size, so maps prepared with an
			// explicit width and height set the output size.
			dstPlane.New(HorzDisplacementMap.Width, HorzDisplacementMap.Height);

			// fixed pins row y of each array so that x indexes along it, which relies on Elements
			// being indexed [row, column].
			Parallel.For(0, dstPlane.Height, y => {
				fixed (float*
						dst = &dstPlane.Elements[y, 0],
						xm = &HorzDisplacementMap.Elements[y, 0],
						ym = &VertDisplacementMap.Elements[y, 0])
					for (int x = 0; x < dstPlane.Width; x++)
						dst[x] = srcPlane.GetPixelInterpolate(x + xm[x], y + ym[x]);
			});
		}
	}
}
