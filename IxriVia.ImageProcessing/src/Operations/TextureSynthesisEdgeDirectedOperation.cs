using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using System;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
	public class TextureSynthesisEdgeDirectedOperation : BitmapFlexOperation
	{
		/// <summary>
		/// Non-zero pixels are the hole to fill.
		/// </summary>
		public BitmapPlane Mask;
		/// <summary>
		/// When set, this must hold Width*Height entries, indexed like the image.
		/// </summary>
		public Vector2i[] PickingMap;
		
		public int TexelRadius = 3;
		public int SearchRadius = 128;
		public int EdgeWeight = 1;

		public Action<float> ProgressCallback;

		struct HolePixel
		{
			public int HoleX;
			public int HoleY;
			public int HoleIndex;
			public int NeighbourhoodConfidence;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		unsafe struct Pixel32
		{
			public byte Red;
			public byte Green;
			public byte Blue;
			public byte Confidence;
		}

		LinearBitmap32 _image;
		byte[] _edgeMap;

		/// <summary>
		/// Synthesizes the hole on an 8-bit copy of the source, then fills each hole pixel of every
		/// plane with the source pixel it was picked from.
		/// </summary>
		public override void Apply()
		{
			_image = new LinearBitmap32(GetSource());
			// The top byte is the confidence: 0 in the hole, 255 for known pixels.
			for (int y = 0; y < _image.Height; y++)
				for (int x = 0; x < _image.Width; x++)
					_image[x, y, 3] = (byte)(Mask[x, y] != 0 ? 0 : 255);
			var pickingMap = PickingMap;
			PickingMap = pickingMap ?? new Vector2i[_image.Size];
			try
			{
				EdgeDirectedTextureSynth();
				base.Apply();
			}
			finally
			{
				PickingMap = pickingMap;
			}
		}

		protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
		{
			if (dstPlane != srcPlane) dstPlane.Assign(srcPlane);
			// Picked pixels are never hole pixels, so this also works in place.
			for (int pos = 0; pos < PickingMap.Length; pos++)
				if (Mask[pos] != 0)
					dstPlane[pos] = srcPlane[PickingMap[pos].X, PickingMap[pos].Y];
		}

		unsafe byte EdgeStrength(int x, int y, Pixel32* map32)
		{
			// Border pixels lack a full 3x3 neighbourhood, so they get the minimum strength.
			if (x == 0 || y == 0 || x == _image.Width - 1 || y == _image.Height - 1)
			{
				return 1;
			}
			else
			{
				int pos = y * _image.Width + x;
				int sum = 0;
				for (int i = -1; i <= 1; i++)
				{
					Pixel32 p1 = map32[pos - _image.Width + i];
					Pixel32 p2 = map32[pos + _image.Width + i];
					// Pairs involving a hole pixel are skipped, since their colour is not
					// meaningful.
					if (p1.Confidence != 0 && p2.Confidence != 0)
					{
						sum += Math.Abs(p1.Red - p2.Red) + Math.Abs(p1.Green - p2.Green) + Math.Abs(p1.Blue - p2.Blue);
					}
				}
				for (int i = -1; i <= 1; i++)
				{
					Pixel32 p1 = map32[pos + _image.Width * i - 1];
					Pixel32 p2 = map32[pos + _image.Width * i + 1];
					if (p1.Confidence != 0 && p2.Confidence != 0)
					{
						sum += Math.Abs(p1.Red - p2.Red) + Math.Abs(p1.Green - p2.Green) + Math.Abs(p1.Blue - p2.Blue);
					}
				}
				// The result is clamped to at least 1 so that 0 stays free to mean "not yet
				// computed" in the edge map cache.
				return (byte)(((sum + 4) / 8).EnsureRange(1, 255));
			}
		}

		unsafe void UpdateConfidence(ref HolePixel holePixel, Pixel32* map32)
		{
			int sum = 0;
			int ymax = Math.Min(holePixel.HoleY + TexelRadius, _image.Height - 1);
			int xmin = Math.Max(holePixel.HoleX - TexelRadius, 0);
			int xmax = Math.Min(holePixel.HoleX + TexelRadius, _image.Width - 1);
			for (int y = Math.Max(holePixel.HoleY - TexelRadius, 0); y <= ymax; y++)
			{
				for (int x = xmin; x <= xmax; x++)
				{
					int pos = y * _image.Width + x;
					if (map32[pos].Confidence != 0)
					{
						if (_edgeMap[pos] == 0)
						{
							_edgeMap[pos] = this.EdgeStrength(x, y, map32);
						}
						// Confidence dominates via the shift by 8; edge strength only breaks ties.
						// For example, a known pixel with confidence 255 and edge 10 at weight 1
						// adds 65280 + 10 = 65290.
						sum += (map32[pos].Confidence << 8) + _edgeMap[pos] * EdgeWeight;
					}
				}
			}
			holePixel.NeighbourhoodConfidence = sum;
		}

		unsafe void EdgeDirectedTextureSynth()
		{
			fixed (int* map = _image.Map)
			{
				Pixel32* map32 = (Pixel32*)map;
				_edgeMap = new byte[_image.Width * _image.Height];
				int[] posMap = new int[_image.Width * _image.Height];

				var holePixels = new HolePixel[1024];
				int holeSize = 0;

				// Create map of hole pixels
				int pos = 0;
				for (int y = 0; y < _image.Height; y++)
				{
					for (int x = 0; x < _image.Width; x++)
					{
						if (map32[pos].Confidence == 0)
						{
							// The capacity doubles as needed, and the array is trimmed to the
							// exact count afterwards.
							if (holeSize == holePixels.Length)
							{
								Array.Resize(ref holePixels, holeSize * 2);
							}
							holePixels[holeSize] = new HolePixel() { HoleX = x, HoleY = y, HoleIndex = pos };
							posMap[pos] = holeSize;
							holeSize++;
						}
						pos++;
					}
				}
				Array.Resize(ref holePixels, holeSize);

				// Initial neighboring confidence
				for (pos = 0; pos < holeSize; pos++)
				{
					UpdateConfidence(ref holePixels[pos], map32);
				}

				// Loop until no holes left
				object searchSync = new object();
				while (holeSize > 0)
				{
					// Select best neighborhood
					int bestHoleIndex = 0;
					int bestConf = 0;
					for (pos = 0; pos < holeSize; pos++)
					{
						if (holePixels[pos].NeighbourhoodConfidence > bestConf)
						{
							bestConf = holePixels[pos].NeighbourhoodConfidence;
							bestHoleIndex = pos;
						}
					}
					// Zero means no remaining hole has any known pixel within TexelRadius, so
					// filling cannot progress.
					if (bestConf == 0)
					{
						throw new Exception("Failed to find pixel with known neighborhood");
					}

					// Make local copy of hole
					var bestHole = holePixels[bestHoleIndex];
					
					// Initialize best match info
					Vector2i bestMatchPos = new Vector2i();
					int bestMatchDiff = int.MaxValue;

					// Update loop variables
					int loopMinY = Math.Max(-TexelRadius, -bestHole.HoleY);
					int loopMaxY = Math.Min(TexelRadius, _image.Height - 1 - bestHole.HoleY);
					int loopMinX = Math.Max(-TexelRadius, -bestHole.HoleX);
					int loopMaxX = Math.Min(TexelRadius, _image.Width - 1 - bestHole.HoleX);

					// Scan for best match
					Parallel.For(Math.Max(bestHole.HoleY - SearchRadius, TexelRadius), Math.Min(bestHole.HoleY + SearchRadius, _image.Height - 1 - TexelRadius) + 1, searchY =>
					{
						int searchXMin = Math.Max(bestHole.HoleX - SearchRadius, TexelRadius);
						int searchXMax = Math.Min(bestHole.HoleX + SearchRadius, _image.Width - 1 - TexelRadius);
						for (int searchX = searchXMin; searchX <= searchXMax; searchX++)
						{
							int diff = 0;
							for (int y = loopMinY; y <= loopMaxY; y++)
							{
								int fullY = bestHole.HoleY + y; int fakeY = searchY + y;
								int fullRowIndex = fullY * _image.Width; int fakeRowIndex = fakeY * _image.Width;
								for (int x = loopMinX; x <= loopMaxX; x++)
								{
									int fullPos = fullRowIndex + bestHole.HoleX + x;
									int fakePos = fakeRowIndex + searchX + x;
									
									// If the false color is not 100% known, bail this false pixel
									if (map32[fakePos].Confidence != 255)
									{
										diff = int.MaxValue;
										break;
									}

									// If the true pixel is known, compare it with the false pixel
									if (map32[fullPos].Confidence != 0)
									{
										diff += (map32[fullPos].Red - map32[fakePos].Red).Sqr();
										diff += (map32[fullPos].Green - map32[fakePos].Green).Sqr();
										diff += (map32[fullPos].Blue - map32[fakePos].Blue).Sqr();
									}
								}

								// If we are worse than the best diff, bail now
								if (diff >= bestMatchDiff)
								{
									break;
								}
							}

							// If we scored better than the current best, update it
							if (diff < bestMatchDiff)
							{
								// The unlocked check is only a fast filter; the re-check under the
								// lock keeps updates from parallel rows consistent.
								lock (searchSync)
								{
									if (diff < bestMatchDiff)
									{
										bestMatchDiff = diff;
										bestMatchPos.X = searchX;
										bestMatchPos.Y = searchY;
									}
								}
							}
						}
					});

					// Check to ensure we have a best match
					if (bestMatchDiff == int.MaxValue)
					{
						throw new Exception("Failed to find fill source, try increasing search region");
					}

					// Fill hole with best match
					for (int y = loopMinY; y <= loopMaxY; y++)
					{
						for (int x = loopMinX; x <= loopMaxX; x++)
						{
							int holePos = (bestHole.HoleY + y) * _image.Width + bestHole.HoleX + x;

							// Skip false pixels
							if (map32[holePos].Confidence != 0)
							{
								continue;
							}

							int matchPos = (bestMatchPos.Y + y) * _image.Width + bestMatchPos.X + x;

							// Copy pixel to hole and set confidence to just under 255
							map32[holePos] = map32[matchPos];
							// Filled pixels get 254 rather than 255 so they count as known for
							// confidence but can never be used as a match source, which requires
							// exactly 255.
							map32[holePos].Confidence = 254;

							if (PickingMap != null)
							{
								// Save source location to picking map
								PickingMap[holePos] = new Vector2i(bestMatchPos.X + x, bestMatchPos.Y + y);
							}

							// Remove pixel from hole list
							holeSize--;
							// Swap-remove: the last live entry moves into the removed slot and
							// posMap is repointed, so posMap always maps each hole position to its
							// current index.
							holePixels[posMap[holePos]] = holePixels[holeSize];
							posMap[holePixels[holeSize].HoleIndex] = posMap[holePos];
						}
					}

					// Clear nearby edge map pixels to zero
					int edgeXMax = Math.Min(bestHole.HoleX + TexelRadius + 1, _image.Width - 1);
					// Cached edge strengths within one pixel of the filled patch are now stale,
					// because EdgeStrength reads neighbours. Clearing them forces recomputation.
					for (int ey = Math.Max(bestHole.HoleY - TexelRadius - 1, 0); ey <= Math.Min(bestHole.HoleY + TexelRadius + 1, _image.Height - 1); ey++)
					{
						for (int ex = Math.Max(bestHole.HoleX - TexelRadius - 1, 0); ex <= edgeXMax; ex++)
						{
							int edgePos = ey * _image.Width + ex;
							_edgeMap[edgePos] = 0;
						}
					}

					// Update neighbor confidences
					edgeXMax = Math.Min(bestHole.HoleX + TexelRadius * 2, _image.Width - 1);
					// Any hole whose texel window overlaps the filled patch, up to twice the
					// radius away, has a changed neighbourhood sum.
					for (int uy = Math.Max(bestHole.HoleY - TexelRadius * 2, 0); uy <= Math.Min(bestHole.HoleY + TexelRadius * 2, _image.Height - 1); uy++)
					{
						for (int ux = Math.Max(bestHole.HoleX - TexelRadius * 2, 0); ux <= edgeXMax; ux++)
						{
							int updatePos = uy * _image.Width + ux;
							if (map32[updatePos].Confidence == 0)
							{
								UpdateConfidence(ref holePixels[posMap[updatePos]], map32);
							}
						}
					}

					if (ProgressCallback != null)
					{
						// Progress is the share of the initial hole count filled so far, as a
						// percentage; holePixels.Length stays at the initial count because the
						// array is never resized again.
						this.ProgressCallback((holePixels.Length - holeSize) * 100.0f / holePixels.Length);
					}
				}
			}
		}
	}
}
