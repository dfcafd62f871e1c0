/*
 * Holds one 8-bit image channel as a byte[height, width] array, with allocation, copying, clipped
 * pasting, alpha blending and export into an interleaved buffer. New sets up the array that the
 * other methods index as [y, x]. TakeOver hands the array over without copying. Paste and
 * GetPixels work on rows in parallel, and each row writes only its own bytes.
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
	public class BitmapPlane8
	{
		public string Name;
		public int Width { get { return Elements.GetLength(1); } }
		public int Height { get { return Elements.GetLength(0); } }
		public int Size { get { return Elements.Length; } }
		public byte[,] Elements { get; private set; }

		public BitmapPlane8() { }

		public BitmapPlane8(int width, int height)
		{
			New(width, height);
		}

		public BitmapPlane8(BitmapPlane8 source)
		{
			Assign(source);
		}

		public void Clear()
		{
			Elements = null;
		}

		public void New(int width, int height)
		{
			// The array is reallocated only when the size changes. A same-size call keeps the old
			// bytes, so New does not clear the plane.
			if (Elements == null || width != Width || height != Height) Elements = new byte[height, width];
		}

		public void Assign(BitmapPlane8 source)
		{
			New(source.Width, source.Height);
			// Array.Copy treats both rectangular arrays as one row-major run, so copying Size
			// elements copies the whole plane.
			Array.Copy(source.Elements, Elements, Size);
		}

		public void TakeOver(BitmapPlane8 source)
		{
			Elements = source.Elements;
			source.Elements = null;
		}

		public void Paste(BitmapPlane8 source, int destX, int destY)
		{
			// A negative destination offset becomes a source offset instead: destX = -3 starts at
			// source column 3 and destination column 0. The width and height are then clipped to
			// what both planes hold, and nothing is copied if either comes out empty.
			int sourceX = Math.Max(-destX, 0); destX = Math.Max(destX, 0);
			int sourceY = Math.Max(-destY, 0); destY = Math.Max(destY, 0);
			int destWidth = Math.Min(source.Width - sourceX, Width - destX);
			if (destWidth <= 0) return;
			int destHeight = Math.Min(source.Height - sourceY, Height - destY);
			if (destHeight <= 0) return;
			for (int b = 0; b < destHeight; b++)
				Array.Copy(source.Elements, ((b + sourceY) * source.Width) + sourceX, Elements, ((b + destY) * Width) + destX, destWidth);
		}

		public unsafe void Paste(BitmapPlane8 source, BitmapPlane8 sourceAlpha, int destX = 0, int destY = 0)
		{
			if (source.Width != sourceAlpha.Width || source.Height != sourceAlpha.Height) throw new Exception("source and alpha dimensions must match");
			int sourceX = Math.Max(-destX, 0); destX = Math.Max(destX, 0);
			int sourceY = Math.Max(-destY, 0); destY = Math.Max(destY, 0);
			int destWidth = Math.Min(source.Width - sourceX, Width - destX);
			if (destWidth <= 0) return;
			int destHeight = Math.Min(source.Height - sourceY, Height - destY);
			if (destHeight <= 0) return;
			Parallel.For(0, destHeight, y =>
			{
				fixed (byte* pSource = &source.Elements[y + sourceY, sourceX], pAlpha = &sourceAlpha.Elements[y + sourceY, sourceX])
				fixed (byte* pDest = &Elements[y + destY, destX])
				{
					for (int x = 0; x < destWidth; x++)
					{
						var dest = pDest[x];
						// This is a rounded blend of dest + (source - dest) * alpha / 255. With
						// dest 100, source 200 and alpha 128, it gives (25500 + 12800 + 128) / 255
						// = 150. Alpha 0 keeps dest, and alpha 255 gives the source.
						pDest[x] = (byte)((dest * 255 + (pSource[x] - dest) * pAlpha[x] + 128) / 255);
					}
				}
			});
		}

		public unsafe void GetPixels(byte* dest, int dstOffset, int dstBytesPerPixel, int dstBytesPerLine, ROI srcRect)
		{
			Parallel.For(srcRect.Top, srcRect.Bottom, (sy) =>
			{
				fixed (byte* srcLine = &Elements[sy, srcRect.Left])
				{
					byte* srcPixel = srcLine;
					// Each row starts at its line stride plus dstOffset, and each pixel steps
					// dstBytesPerPixel bytes. The plane fills one channel of an interleaved buffer
					// and leaves the other bytes untouched. Right and Bottom are exclusive.
					byte* destLine = &dest[(sy - srcRect.Top) * dstBytesPerLine + dstOffset];
					for (int sx = srcRect.Left; sx < srcRect.Right; sx++)
					{
						*destLine = *srcPixel;
						destLine += dstBytesPerPixel;
						srcPixel++;
					}
				}
			});
		}

		public byte this[int x, int y]
		{
			get { return Elements[y, x]; }
			set { Elements[y, x] = value; }
		}

		public byte GetPixelSafe(int x, int y)
		{
			// Out-of-range coordinates are clamped to the nearest edge, so reads outside the plane
			// repeat the border pixel.
			if (x < 0) x = 0; if (x >= Width) x = Width - 1;
			if (y < 0) y = 0; if (y >= Height) y = Height - 1;
			return this[x, y];
		}
	}
}
