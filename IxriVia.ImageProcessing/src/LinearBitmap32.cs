/*
 * Stores a 32-bit-per-pixel image as a flat row-major int array, indexed everywhere as y * Width +
 * x. It provides whole-pixel and per-byte access, clipped pasting, fill, bilinear sampling and
 * per-byte maximum merging. New allocates the array, and TakeOver moves an array from another
 * instance without copying it. The interpolating readers clamp coordinates into the image and
 * blend the four surrounding pixels with weights in 1/256 steps.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing
{
	public class LinearBitmap32 : LinearBitmap
	{
		int[] _map;
		public int[] Map { get { return _map; } }
		public LinearBitmap32() { }

		public LinearBitmap32(int width, int height)
		{
			New(width, height);
		}

		public LinearBitmap32(LinearBitmap32 source)
		{
			Assign(source);
		}

		public LinearBitmap32(PlanarBitmap source)
		{
			// The bitmap returned by GetLinearBitmap is adopted as it is rather than copied.
			TakeOver(source.GetLinearBitmap());
		}

		public void Clear()
		{
			_map = null;
			_width = 0;
			_height = 0;
			_size = 0;
		}

		public int BytesPerLine { get { return Width * 4; } }
		public void New(int width, int height)
		{
			_width = width;
			_height = height;
			int s = width * height;
			// Only the pixel count decides whether the array is reallocated. Resizing 4x2 to 2x4
			// keeps the same array and its old contents, which are then read with the new width.
			if (s != Size)
			{
				_size = s;
				_map = null;
				_map = new int[Size];
			}
		}

		public void Assign(LinearBitmap32 source)
		{
			New(source.Width, source.Height);
			Array.Copy(source.Map, Map, Size);
		}

		public void TakeOver(LinearBitmap32 source)
		{
			_width = source.Width;
			_height = source.Height;
			_size = source.Size;
			_map = source.Map;
			source._width = 0;
			source._height = 0;
			source._size = 0;
			source._map = null;
		}

		public unsafe void Fill(int value)
		{
			if (value == 0) { Array.Clear(Map, 0, Size); return; }
			int end = Size;
			fixed (int* pMap = Map)
				for (int i = 0; i < end; i++)
					pMap[i] = value;
		}

		public void Paste(LinearBitmap32 source, int destX, int destY)
		{
			int sourceX = Math.Max(-destX, 0); destX = Math.Max(destX, 0);
			int sourceY = Math.Max(-destY, 0); destY = Math.Max(destY, 0);
			int destWidth = Math.Min(source.Width - sourceX, Width - destX);
			if (destWidth <= 0) return;
			int destHeight = Math.Min(source.Height - sourceY, Height - destY);
			if (destHeight <= 0) return;
			for (int b = 0; b < destHeight; b++)
				Array.Copy(source.Map, ((b + sourceY) * source.Width) + sourceX, Map, ((b + destY) * Width) + destX, destWidth);
		}

		public int this[int x, int y]
		{
			get { return Map[y * Width + x]; }
			set { Map[y * Width + x] = value; }
		}

		public byte this[int x, int y, int p]
		{
			get { return (byte)(Map[y * Width + x] >> (p * 8)); }
			// p picks one byte lane by shifting 8 * p bits. For example, p = 1 clears bits 8 to 15
			// and ORs value into them, leaving the other bytes intact.
			set { int index = y * Width + x; p *= 8; Map[index] = (Map[index] & ~(0xff << p)) | (value << p); }
		}

		public int GetPixelSafe(int x, int y)
		{
			if (x < 0) x = 0; if (x >= Width) x = Width - 1;
			if (y < 0) y = 0; if (y >= Height) y = Height - 1;
			return this[x, y];
		}

		public unsafe int GetPixelInterpolate(float x, float y)
		{
			if (x < 0) x = 0; if (y < 0) y = 0;
			int xb = (int)x;
			int yb = (int)y;
			int x256, y256;
			// At or past the last column, the base moves back to Width - 2 with the full weight of
			// 256 on the right neighbour. This returns the edge pixel while keeping t + 1 inside
			// the row, and it needs Width and Height of at least 2. For example, x = 1.5 gives xb
			// = 1 and x256 = 128.
			if (xb >= Width - 1) { xb = Width - 2; x256 = 256; } else { x256 = (int)((x - xb) * 256 + .5f); }
			if (yb >= Height - 1) { yb = Height - 2; y256 = 256; } else { y256 = (int)((y - yb) * 256 + .5f); }
			var t = yb * Width + xb;
			int z = -1;
			fixed (int* pMap = _map)
			{
				byte* m = (byte*)&pMap[t], m1 = (byte*)&pMap[t + 1], m2 = (byte*)&pMap[t + Width], m3 = (byte*)&pMap[t + Width + 1];
				byte* v = (byte*)&z;
				*v = (byte)((*m * (256 - x256) + *m1 * x256) * (256 - y256) + (*m2 * (256 - x256) + *m3 * x256) * y256 + 32768 >> 16);
				v[1] = (byte)((m[1] * (256 - x256) + m1[1] * x256) * (256 - y256) + (m2[1] * (256 - x256) + m3[1] * x256) * y256 + 32768 >> 16);
				v[2] = (byte)((m[2] * (256 - x256) + m1[2] * x256) * (256 - y256) + (m2[2] * (256 - x256) + m3[2] * x256) * y256 + 32768 >> 16);
			}
			return z;
		}

		public unsafe int GetPixelInterpolate(int x8, int y8)
		{
			if (x8 < 0) x8 = 0; if (y8 < 0) y8 = 0;
			// The coordinates carry 8 fraction bits: x8 = 384 means column 1.5, which gives xb = 1
			// and x256 = 128.
			var xb = x8 >> 8;
			var yb = y8 >> 8;
			int x256, y256;
			if (xb >= Width - 1) { xb = Width - 2; x256 = 256; } else { x256 = x8 - xb * 256; }
			if (yb >= Height - 1) { yb = Height - 2; y256 = 256; } else { y256 = y8 - yb * 256; }
			var t = yb * Width + xb;
			int z = -1;
			fixed (int* pMap = _map)
			{
				byte* m = (byte*)&pMap[t], m1 = (byte*)&pMap[t + 1], m2 = (byte*)&pMap[t + Width], m3 = (byte*)&pMap[t + Width + 1];
				byte* v = (byte*)&z;
				*v = (byte)((*m * (256 - x256) + *m1 * x256) * (256 - y256) + (*m2 * (256 - x256) + *m3 * x256) * y256 + 32768 >> 16);
				v[1] = (byte)((m[1] * (256 - x256) + m1[1] * x256) * (256 - y256) + (m2[1] * (256 - x256) + m3[1] * x256) * y256 + 32768 >> 16);
				v[2] = (byte)((m[2] * (256 - x256) + m1[2] * x256) * (256 - y256) + (m2[2] * (256 - x256) + m3[2] * x256) * y256 + 32768 >> 16);
			}

			return z;
		}

		public unsafe int GetPixel8Interpolate(int x8, int y8)
		{
			if (x8 < 0) x8 = 0; if (y8 < 0) y8 = 0;
			var xb = x8 >> 8;
			var yb = y8 >> 8;
			int x256, y256;
			if (xb >= Width - 1) { xb = Width - 2; x256 = 256; } else { x256 = x8 - xb * 256; }
			if (yb >= Height - 1) { yb = Height - 2; y256 = 256; } else { y256 = y8 - yb * 256; }

			var t = yb * Width + xb;
			fixed (int* pMap = _map)
				return (int)(((long)(pMap[t] * (256 - x256) + pMap[t + 1] * x256) * (256 - y256) + (long)(pMap[t + Width] * (256 - x256) + pMap[t + Width + 1] * x256) * y256 >> 16));
		}

		public unsafe void Max(LinearBitmap32 other)
		{
			int bpl = Width * sizeof(uint);
			Parallel.For(0, Height, y =>
			{
				int offset = y * Width;
				fixed (int* m1 = &other.Map[offset], m = &Map[offset])
				{
					byte* s = (byte*)m1, d = (byte*)m;
					// The loop walks bpl bytes per row and keeps the larger byte of each pair, so
					// every channel takes its own maximum. other must hold at least as many pixels
					// as this bitmap.
					for (int x = 0; x < bpl; x++)
					{
						if (*s > *d) *d = *s;
						s++; d++;
					}
				}
			});
		}

		public int MaxValue()
		{
			var max = 0;
			// The comparison is signed and starts at 0, so values with the top bit set never win,
			// and an empty map returns 0.
			for (int i = 0; i < Map.Length; i++)
			{
				if (Map[i] > max) max = Map[i];
			}
			return max;
		}
	}
}
