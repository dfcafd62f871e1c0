/*
 * Brush-style interactive warp built on the inherited displacement maps. Setting Size builds a
 * disk of pixel offsets and two scratch planes. PrepareDisplacementWarp, called before a drag,
 * ensures the maps exist at destination size and copies the area around the start point into the
 * scratch planes. ApplyDisplacementWarp then pulls displacement under the brush toward the end
 * point with a smooth falloff, writes the new maps and resamples DstBitmap from SrcBitmap.
 * UndoDisplacementWarp fades displacement under the brush, and SourceChanged drops the maps so
 * that they are reallocated.
 */
using System;
using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
	public class DisplacementWarpOperation : DisplacementMapOperation
	{
		/// <summary>
		/// Snapshots of the maps around the warp start point, (_offset + 1) * 2 pixels square, with
		/// the start point at (_offset, _offset).
		/// </summary>
		BitmapPlane _prevHorzDisplacementMap;
		BitmapPlane _prevVertDisplacementMap;
		/// <summary>
		/// Integer offsets of every point inside the brush disk, relative to its center.
		/// </summary>
		Vector2i[] _mask;
		Vector2i _warpStartPoint;
		int _offset;
		float _size;

		public float Size
		{
			get { return _size; }
			set
			{
				if (value != _size) {
					_size = value;
					// Example: Size 10 gives _offset (int)5.9 = 5 and 12x12 scratch planes, and
					// Size 9 gives (int)5.4 = 5 as well.
					_offset = (int)(_size / 2 + 0.9f);
					_prevHorzDisplacementMap = new BitmapPlane((_offset + 1) * 2, (_offset + 1) * 2);
					_prevVertDisplacementMap = new BitmapPlane(_prevHorzDisplacementMap.Width, _prevHorzDisplacementMap.Height);
					float rsqr = RealMath.Sqr(_size / 2 /* equals EXACTLY _size*_size/4*/);
					_mask = new Vector2i[_prevHorzDisplacementMap.Size];

					var cnt = 0;
					// For each column inside the radius, the half-height is sqrt(rsqr - x²)
					// rounded up unless its fraction is below 0.1. With Size 10 (rsqr 25), x = 3
					// gives sqrt 16 = 4, so 9 points. x = ±5 fails the strict test and is left
					// out.
					for (int x = -_offset; x <= _offset; x++) {
						int xxsqr = x * x;
						if (rsqr > xxsqr) {
							xxsqr = (int)(Math.Sqrt(rsqr - xxsqr) + 0.9);
							for (int y = -xxsqr; y <= xxsqr; y++)
								_mask[cnt++] = new Vector2i(y, x);
						}
					}
					// The array was sized to the full square as an upper bound and is trimmed to
					// the points actually stored.
					Array.Resize(ref _mask, cnt);
				}
			}
		}

		/// <summary>
		/// Halves the first three bytes of each 32-bit pixel under the mask and skips points
		/// outside the image. Calling it again darkens the same pixels further.
		/// </summary>
		public unsafe void DrawMaskPreview(Vector2i center, LinearBitmap32 image)
		{
			fixed (int* bmp = image.Map)
				for (int i = 0; i < _mask.Length; i++) {
					int x = center.X + _mask[i].X;
					if (x < 0 || x >= image.Width) continue;
					int y = center.Y + _mask[i].Y;
					if (y < 0 || y >= image.Height) continue;

					var ptr = (byte*)&bmp[y * image.Width + x];
					*ptr = (byte)(((*ptr) >> 1)); ptr++;
					*ptr = (byte)(((*ptr) >> 1)); ptr++;
					*ptr = (byte)(((*ptr) >> 1));
				}
		}

		public override void SourceChanged()
		{
			base.SourceChanged();
			// Null maps make PrepareDisplacementMap allocate new ones at the destination size.
			HorzDisplacementMap = null;
			VertDisplacementMap = null;
		}

		public void PrepareDisplacementMap()
		{
			// Without a source, one is built from DstBitmap, so warps resample the image as it
			// stood at that point.
			if (SrcBitmap == null)
				SrcBitmap = new PlanarBitmap(DstBitmap);

			if (HorzDisplacementMap == null ||
				VertDisplacementMap == null) {
				HorzDisplacementMap = new BitmapPlane(DstBitmap.Width, DstBitmap.Height);
				VertDisplacementMap = new BitmapPlane(DstBitmap.Width, DstBitmap.Height);
			}
		}

		public void PrepareDisplacementWarp(Vector2i startPos)
		{
			PrepareDisplacementMap();

			// reset allocated memory
			if (startPos.X - _offset < 0 ||
				startPos.X + _offset + 1 >= HorzDisplacementMap.Width ||
				startPos.Y - _offset < 0 ||
				startPos.Y + _offset + 1 >= HorzDisplacementMap.Height) {
				_prevHorzDisplacementMap.Fill(0);
				_prevVertDisplacementMap.Fill(0);
			}
			// The paste offset puts map pixel startPos at (_offset, _offset) in the snapshot.
			_prevHorzDisplacementMap.Paste(HorzDisplacementMap, _offset - startPos.X, _offset - startPos.Y);
			_prevVertDisplacementMap.Paste(VertDisplacementMap, _offset - startPos.X, _offset - startPos.Y);
			_warpStartPoint = startPos;
		}

		public void ApplyDisplacementWarp(Vector2i warpEndPoint)
		{
			// v points from the end point back to the start point.
			int vx = _warpStartPoint.X - warpEndPoint.X;
			int vy = _warpStartPoint.Y - warpEndPoint.Y;

			// slen is three times the drag length. When it exceeds Size, v is scaled to length
			// Size / 3. Example: Size 30 and a 20-pixel drag give slen 60, so v becomes 10 pixels
			// long.
			var slen = (float)Math.Sqrt(IntMath.Sqr(vx) + IntMath.Sqr(vy)) * 3;
			if (slen > Size) {
				vx = (int)Math.Truncate(vx / slen * Size);
				vy = (int)Math.Truncate(vy / slen * Size);
				warpEndPoint = new Vector2i(_warpStartPoint.X - vx, _warpStartPoint.Y - vy);
			}

			float rSqr = RealMath.Sqr(Size * 0.5f);
			// Each mask point writes only its own pixel and reads only the snapshots, so the
			// parallel iterations do not share written data.
			Parallel.For(0, _mask.Length, i => {
				var point = _mask[i];
				int x = _warpStartPoint.X + point.X;
				if (x < 0 || x >= HorzDisplacementMap.Width) return;
				int y = _warpStartPoint.Y + point.Y;
				if (y < 0 || y >= HorzDisplacementMap.Height) return;

				// calc weight
				float dxSqr = IntMath.Sqr(x - warpEndPoint.X) + IntMath.Sqr(y - warpEndPoint.Y);
				double w;
				// At the end point itself, w 0 passes 1 to SmoothStep.
				if (dxSqr == 0) {
					w = 0;
				} else {
					int ax = -vx - point.X;
					int ay = -vy - point.Y;
					// d is the cross product of v and the point's offset. w is sqrt(rSqr * dxSqr -
					// d²), clamped at 0.
					int d = vx * point.Y - point.X * vy;
					w = rSqr * dxSqr - d * (double)d;
					if (w > 0) w = Math.Sqrt(w);
					else w = 0;

					double curveX, curveY;
					// The sign of the square-root term depends on whether the end point lies above
					// row y.
					if (warpEndPoint.Y < y) {
						curveX = (d * ay + (ay < 0 ? -1 : 1) * ax * w) / dxSqr;
						curveY = (-d * ax + Math.Abs(ay) * w) / dxSqr;
					} else {
						curveX = (d * ay - (ay < 0 ? -1 : 1) * ax * w) / dxSqr;
						curveY = (-d * ax - Math.Abs(ay) * w) / dxSqr;
					}
					double curveLen = Math.Sqrt(RealMath.Sqr(point.X - curveX) + RealMath.Sqr(point.Y - curveY));
					double normalLen = Math.Sqrt(dxSqr);
					// normalLen / (normalLen + curveLen) is 1 when curveLen is 0 and falls toward
					// 0 as curveLen grows relative to the distance to the end point.
					w = normalLen / (normalLen + curveLen);
				}
				w = RealMath.SmoothStep(1 - w);

				// displace
				float dwx = (float)(vx * w);
				float dwy = (float)(vy * w);

				// mix displacement
				float xx = _prevHorzDisplacementMap.GetPixelInterpolate(_offset - _warpStartPoint.X + x + dwx, _offset - _warpStartPoint.Y + y + dwy) + dwx;
				float yy = _prevVertDisplacementMap.GetPixelInterpolate(_offset - _warpStartPoint.X + x + dwx, _offset - _warpStartPoint.Y + y + dwy) + dwy;

				// copy pixel
				HorzDisplacementMap[x, y] = xx;
				VertDisplacementMap[x, y] = yy;
				// Each destination pixel is resampled from SrcBitmap with the total displacement,
				// so successive warps sample the source once rather than the already warped image.
				for (int plane = 0; plane < DstBitmap.PlaneCount; plane++)
					DstBitmap[plane][x, y] = SrcBitmap[plane].GetPixelInterpolate(x + xx, y + yy);
			});
		}

		public void UndoDisplacementWarp(int sx, int sy)
		{
			// invR is 1 / radius, so point.Length() * invR runs from 0 at the center to 1 at the
			// rim.
			double invR = 2f / Size;
			Parallel.For(0, _mask.Length, i => {
				var point = _mask[i];
				int x = sx + point.X;
				if (x < 0 || x >= HorzDisplacementMap.Width) return;
				int y = sy + point.Y;
				if (y < 0 || y >= HorzDisplacementMap.Height) return;

				// Displacement under the brush is scaled by w, at least 0.8 when SmoothStep stays
				// within 0..1. Repeated calls fade the warp toward zero, fastest near the center.
				var w = (float)(1 - 0.2 * RealMath.SmoothStep(1 - point.Length() * invR));
				var dx = HorzDisplacementMap[x, y] * w;
				var dy = VertDisplacementMap[x, y] * w;
				HorzDisplacementMap[x, y] = dx;
				VertDisplacementMap[x, y] = dy;

				// copy pixel
				for (int plane = 0; plane < DstBitmap.PlaneCount; plane++)
					DstBitmap[plane][x, y] = SrcBitmap[plane].GetPixelInterpolate(x + dx, y + dy);
			});
		}
	}
}
