/*
 * Fills masked pixels with pixels copied from elsewhere in the image, working on an image pyramid
 * from coarsest to finest level. Optionally, the image is first pre-filled by edge-directed
 * synthesis and normalised by local minimum and range, and restored at the end. The coarsest level
 * seeds each hole from that synthesis, and finer levels inherit scaled candidates. PatchMatch
 * iterations then refine each hole's source by propagation and random search, copying sources into
 * holes after each pass. _candidates marks every pixel as hole index, valid source or edge, and
 * all steps share it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
  /// <summary>Inpainting based on the PatchMatch randomized correspondence algorithm for structural image editing.</summary>
  public partial class TextureSynthesisPatchMatchOperation : InPlaceBitmapOperation
  {
    /// <summary>
    /// Nonzero pixels mark holes; the mask is indexed with the same coordinates as DstBitmap, since
    /// level 0 uses both directly.
    /// </summary>
    public BitmapPlane Mask;
    /// <summary>
    /// Called before each PatchMatch iteration, only while the full-resolution level is being
    /// refined.
    /// </summary>
    public Action UpdateCallback;
    public Action<float> ProgressCallback;
    private BitmapPlane _workMask;
    private PlanarBitmap _workBitmap;
    /// <summary>
    /// Radius for the IIR min and max filters; used only when MinContrast &lt; 1.
    /// </summary>
    public float LocalMinMaxFilterSize = 100;
    /// <summary>
    /// Values below 1 enable the local contrast normalisation; the local range is passed through
    /// Max(MinContrast) before being inverted.
    /// </summary>
    public float MinContrast = 0.5f;

    /// <summary>
    /// Halved with integer division, so 6 and 7 both give offsets -3..3.
    /// </summary>
    public int PatchSize = 7;
    public int SearchRadius = 128;

    /// <summary>
    /// Each level halves width and height with integer division.
    /// </summary>
    public int ScaleLevels = 3;
    public int PatchMatchIterations = 30;

    /// <summary>
    /// One entry per hole pixel of the current level, in row-major order.
    /// </summary>
    private PatchMatch[] _holes;
    /// <summary>
    /// Per-pixel map of the current level: EdgeCandidate where a patch would leave the image or
    /// touch a hole, ValidCandidate for usable source centres, or the hole index (&gt;= 0).
    /// </summary>
    private LinearBitmap32 _candidates;

    private const int EdgeCandidate = -2;
    private const int ValidCandidate = -1;

    public override void Apply()
    {
      ProgressCallback?.Invoke(0);
      // Every patch helper reads _halfPatchSize, so it is set before any of them runs.
      _halfPatchSize = PatchSize / 2;
      PlanarBitmap minBitmap = null;
      PlanarBitmap maxBitmap = null;
      if (MinContrast < 1)
      {
        var createHighContrastMapOp = new TextureSynthesisEdgeDirectedOperation
        {
          SrcBitmap = SrcBitmap,
          DstBitmap = DstBitmap,
          Mask = Mask,
          TexelRadius = _halfPatchSize,
          SearchRadius = SearchRadius
        };
        createHighContrastMapOp.Apply();
        // Copies of the pre-filled result become per-plane local minimum and maximum maps.
        minBitmap = new PlanarBitmap(DstBitmap);
        Parallel.For(0, DstBitmap.PlaneCount, p => IIRMinMaxOperation.MinFilter(minBitmap[p], LocalMinMaxFilterSize));
        maxBitmap = new PlanarBitmap(DstBitmap);
        Parallel.For(0, DstBitmap.PlaneCount, p => IIRMinMaxOperation.MaxFilter(maxBitmap[p], LocalMinMaxFilterSize));
        // maxBitmap now holds the local range max - min.
        Parallel.For(0, DstBitmap.PlaneCount, p => maxBitmap[p].Subtract(minBitmap[p]));
        Parallel.For(0, DstBitmap.PlaneCount, p => maxBitmap[p].Max(MinContrast));

        var invMaxBitmap = new PlanarBitmap(maxBitmap);
        Parallel.For(0, DstBitmap.PlaneCount, p => invMaxBitmap[p].ElementInvert());

        // Each pixel becomes (value - local min) / local range; the same maps undo this after
        // synthesis.
        Parallel.For(0, DstBitmap.PlaneCount, p => DstBitmap[p].Subtract(minBitmap[p]));
        Parallel.For(0, DstBitmap.PlaneCount, p => DstBitmap[p].ElementMult(invMaxBitmap[p]));
      }
      else if (SrcBitmap != null && !ReferenceEquals(SrcBitmap, DstBitmap))
      {
        // Without normalisation, the source only needs copying when it is a different bitmap.
        DstBitmap.Assign(SrcBitmap);
      }


      var bitmapLevels = new PlanarBitmap[ScaleLevels];
      // Level 0 is DstBitmap and Mask themselves, so refining it writes straight into the result.
      bitmapLevels[0] = DstBitmap;
      var maskLevels = new BitmapPlane[ScaleLevels];
      maskLevels[0] = Mask;
      for (var level = 1; level < ScaleLevels; level++)
      {
        bitmapLevels[level] = new PlanarBitmap(DstBitmap.PlaneCount, DstBitmap.Gamma);
        // Index -1 downsizes the mask and 0.. the image planes in one loop; levels run in order
        // because each reads the level above.
        Parallel.For(-1, DstBitmap.PlaneCount, p =>
        {
          BitmapPlane src, dst;
          if (p < 0)
          {
            src = maskLevels[level - 1];
            dst = maskLevels[level] = new BitmapPlane(src.Width / 2, src.Height / 2);
          }
          else
          {
            src = bitmapLevels[level - 1][p];
            dst = bitmapLevels[level][p] = new BitmapPlane(src.Width / 2, src.Height / 2);
          }

          ResizeBilinearOperation.ApplyToPlaneParallel(src, dst);
        });
      }

      // Progress is weighted by mask pixels per level, e.g. 100x100 with 3 levels gives 10000 +
      // 2500 + 625 = 13125 in total.
      var invTotalPixels = 1.0f / maskLevels.Sum(plane => plane.Size);

      int processedPixels = 0;
      for (int levelIndex = ScaleLevels - 1; levelIndex >= 0; levelIndex--)
      {
        int levelSize = maskLevels[levelIndex].Size;
        Action<float> progressCallback = null;
        if (ProgressCallback != null)
        {
          // Maps a level's 0..100 into the overall range: finished levels' pixels plus this
          // level's share.
          progressCallback = (progress) => ProgressCallback((processedPixels * invTotalPixels + (progress / 100) * levelSize * invTotalPixels) * 100);
        }

        _workMask = maskLevels[levelIndex];
        _workBitmap = bitmapLevels[levelIndex];

        // The coarsest level seeds candidates from scratch; finer levels derive them from the
        // level just finished, so levels must run coarse to fine.
        if (levelIndex == ScaleLevels - 1)
        {
          CreateCandidateMap();
          CollectHolePixels();
          SynthesizeCandidates();
        }
        else
        {
          UpscaleCandidates();
        }

        // Writes the seeded sources into the holes, so the first distances compare filled pixels.
        UpdateHolePixels();
        RunPatchMatch(PatchMatchIterations, progressCallback);

        processedPixels += levelSize;
      }

      // Restores the normalised values as value * range + min.
      if (MinContrast < 1)
      {
        Parallel.For(0, DstBitmap.PlaneCount, p => DstBitmap[p].ElementMult(maxBitmap[p]));
        Parallel.For(0, DstBitmap.PlaneCount, p => DstBitmap[p].Add(minBitmap[p]));
      }
      ProgressCallback?.Invoke(100);
    }

    /// <summary>
    /// X, Y is the hole pixel; CandidateX, CandidateY is the centre of the source it copies;
    /// CandidateDist is that source's current patch distance.
    /// </summary>
    private struct PatchMatch
    {
      public int X, Y;
      public int CandidateX, CandidateY;
      public float CandidateDist;
    }

    /// <summary>
    /// Accepts a candidate only if it is a valid source centre, differs from the current one and
    /// has a strictly smaller distance. The current distance is the bound, so PatchDist can stop
    /// early.
    /// </summary>
    private void TryCandidate(int holeIndex, int cx, int cy)
    {
      if (_candidates[cx, cy] != ValidCandidate) return;
      if (cx == _holes[holeIndex].CandidateX && cy == _holes[holeIndex].CandidateY) return;

      var d = PatchDist(_holes[holeIndex].X, _holes[holeIndex].Y, cx, cy, _holes[holeIndex].CandidateDist);
      if (d < _holes[holeIndex].CandidateDist)
      {
        _holes[holeIndex].CandidateDist = d;
        _holes[holeIndex].CandidateX = cx;
        _holes[holeIndex].CandidateY = cy;
      }
    }

    private void RunPatchMatch(int iterations, Action<float> progressCallback)
    {
      progressCallback?.Invoke(0);

      // The random search radius at step k is size * 0.9^k.
      double log = Math.Log(0.9);

      for (int iteration = 0; iteration < iterations; iteration++)
      {
        // Only reported on level 0, where _workBitmap is DstBitmap.
        if (UpdateCallback != null && ReferenceEquals(DstBitmap, _workBitmap))
          UpdateCallback();

        // Distances are recomputed without a bound, because UpdateHolePixels changed the hole
        // pixels since they were last measured.
        Parallel.For(0, _holes.Length, i =>
        {
          _holes[i].CandidateDist = PatchDist(_holes[i].X, _holes[i].Y, _holes[i].CandidateX, _holes[i].CandidateY,
            float.PositiveInfinity);
        });

        // Propagate
        for (var i = 0; i < _holes.Length; i++)
        {
          // Runs sequentially in ascending hole order, so the left and top neighbours (lower
          // row-major indices) are already updated this pass. Each neighbour's source is tried
          // shifted by one pixel.
          if (_holes[i].X > 0)
          {
            var leftNeighbour = _candidates[_holes[i].X - 1, _holes[i].Y];
            // leftNeighbour >= 0 only when that pixel is itself a hole.
            if (leftNeighbour >= 0 && _holes[leftNeighbour].CandidateX + 1 < _workBitmap.Width)
              TryCandidate(i, _holes[leftNeighbour].CandidateX + 1, _holes[leftNeighbour].CandidateY);
          }

          if (_holes[i].Y > 0)
          {
            var topNeighbour = _candidates[_holes[i].X, _holes[i].Y - 1];
            if (topNeighbour >= 0 && _holes[topNeighbour].CandidateY + 1 < _workBitmap.Height)
              TryCandidate(i, _holes[topNeighbour].CandidateX, _holes[topNeighbour].CandidateY + 1);
          }
        }

        // Each thread has its own Random; TryCandidate writes only hole i's entry, so the holes
        // are searched in parallel.
        Parallel.For(0, _holes.Length, () => new Random(), (i, s, rnd) =>
        {
          // Random search
          for (int k = 1;; k++)
          {
            // Example: width and height 256 with half patch size 3: r = 256 * 0.9^k first drops
            // below 3 at k = 43, so 43 samples per hole.
            double r = _candidates.Width * Math.Exp(log * k);
            int cx = _holes[i].CandidateX + (int) (((rnd.NextDouble() * 2) - 1) * r);
            double d = _candidates.Height * Math.Exp(log * k);
            int cy = _holes[i].CandidateY + (int) (((rnd.NextDouble() * 2) - 1) * d);
            // A sample outside the map is skipped but still counts as a step.
            if (cx >= 0 && cx < _candidates.Width && cy >= 0 && cy < _candidates.Height)
            {
              TryCandidate(i, cx, cy);
            }

            if (r < _halfPatchSize || d < _halfPatchSize) break;
          }

          return rnd;
        }, _ => { });

        // Reverse propagate
        for (var i = _holes.Length - 1; i >= 0; i--)
        {
          // Descending order lets the right and bottom neighbours, already updated this pass, pass
          // on their source shifted back by one pixel.
          if (_holes[i].X < _candidates.Width - 1)
          {
            var rightNeighbour = _candidates[_holes[i].X + 1, _holes[i].Y];
            if (rightNeighbour >= 0 && _holes[rightNeighbour].CandidateX - 1 >= 0)
              TryCandidate(i, _holes[rightNeighbour].CandidateX - 1, _holes[rightNeighbour].CandidateY);
          }

          if (_holes[i].Y < _candidates.Height - 1)
          {
            var bottomNeighbour = _candidates[_holes[i].X, _holes[i].Y + 1];
            if (bottomNeighbour >= 0 && _holes[bottomNeighbour].CandidateY - 1 >= 0)
              TryCandidate(i, _holes[bottomNeighbour].CandidateX, _holes[bottomNeighbour].CandidateY - 1);
          }
        }

        // Copies the improved sources into the holes before the next iteration measures again.
        UpdateHolePixels();
        progressCallback?.Invoke((iteration + 1) * 100.0f / iterations);
      }
    }

    /// <summary>
    /// Copies, per plane, only the pixel at each hole's candidate centre into the hole, not the
    /// whole patch.
    /// </summary>
    private void UpdateHolePixels()
    {
      Parallel.For(0, _holes.Length, i =>
      {
        for (var p = 0; p < _workBitmap.PlaneCount; p++)
        {
          var plane = _workBitmap[p];
          plane[_holes[i].X, _holes[i].Y] = plane[_holes[i].CandidateX, _holes[i].CandidateY];
        }
      });
    }

    private void CreateCandidateMap()
    {
      // Every pixel starts as EdgeCandidate; only centres whose whole patch lies inside the image
      // over zero mask pixels become ValidCandidate.
      _candidates = new LinearBitmap32(_workMask.Width, _workMask.Height);
      _candidates.Fill(EdgeCandidate);
      int candidateCount = 0;
      // avoid overflow when sampling, so exclude half patch size from the edge
      Parallel.For(_halfPatchSize, _candidates.Height - _halfPatchSize, y =>
      {
        for (int x = _halfPatchSize; x < _candidates.Width - _halfPatchSize; x++)
        {
          bool isValid = true;
          for (int xx = -_halfPatchSize; xx <= _halfPatchSize && isValid; xx++)
            for (int yy = -_halfPatchSize; yy <= _halfPatchSize && isValid; yy++)
              if (_workMask[x + xx, y + yy] != 0)
                isValid = false;
          if (!isValid) continue;
          _candidates[x, y] = ValidCandidate;
          candidateCount++;
        }
      });
      // Reached e.g. when the mask covers the level or the level is smaller than one patch, which
      // leaves the loops empty.
      if (candidateCount == 0) throw new Exception("No valid match candidates");
    }

    private int CountHolePixels()
    {
      object sync = new object();
      int count = 0;
      // Each thread counts its rows into a local total; the totals are summed under a lock as
      // threads finish.
      Parallel.For(0, _workMask.Height, () => 0, (y, s, localCount) =>
      {
        for (int x = 0; x < _workMask.Width; x++)
          if (_workMask[x, y] != 0) localCount++;

        return localCount;
      }, localCount =>
      {
        lock (sync)
        {
          count += localCount;
        }
      });
      return count;
    }

    private void CollectHolePixels()
    {
      // Must follow CreateCandidateMap, as it overwrites hole pixels in _candidates with their
      // index, e.g. the third nonzero mask pixel in row-major order gets 2.
      _holes = new PatchMatch[CountHolePixels()];
      int holeIndex = 0;
      for (int y = 0; y < _workMask.Height; y++)
        for (int x = 0; x < _workMask.Width; x++)
          if (_workMask[x, y] != 0)
          {
            var hi = holeIndex++;
            _holes[hi] = new PatchMatch {X = x, Y = y};
            _candidates[x, y] = hi;
          }

      // Raised when the coarsest level's mask has no nonzero pixel.
      if (holeIndex == 0) throw new Exception("Mask is empty, no holes to fill");
    }

    /// <summary>
    /// Rejection sampling: draws random pixels until one is ValidCandidate; the loop only ends if
    /// the map holds at least one.
    /// </summary>
    private void CreateRandomCandidates()
    {
      Parallel.For(0, _holes.Length, () => new Random(), (i, s, rnd) =>
      {
        int x, y;
        do
        {
          x = rnd.Next(_workMask.Width);
          y = rnd.Next(_workMask.Height);
        } while (_candidates[x, y] != ValidCandidate);

        _holes[i].CandidateX = x;
        _holes[i].CandidateY = y;
        return rnd;
      }, _ => { });
    }

    private int _halfPatchSize;

    private void SynthesizeCandidates()
    {
      var synthOp = new TextureSynthesisEdgeDirectedOperation();
      synthOp.TexelRadius = _halfPatchSize;
      synthOp.SearchRadius = SearchRadius;
      synthOp.DstBitmap = _workBitmap;
      synthOp.Mask = _workMask;
      // Receives, per pixel index y * width + x, the source pixel chosen by the synthesis.
      synthOp.PickingMap = new Vector2i[_workMask.Size];
      // Synthesis progress is forwarded only when no PatchMatch iterations follow, and at most
      // once per unit of progress.
      if (PatchMatchIterations == 0 && ProgressCallback != null)
      {
        var nextUpdate = 0f;
        synthOp.ProgressCallback = (p) =>
        {
          if (p >= nextUpdate)
          {
            ProgressCallback(p);
            nextUpdate = p + 1;
          }
        };
      }

      synthOp.Apply();
      Parallel.For(0, _holes.Length, i =>
      {
        var pickPixel = synthOp.PickingMap[_holes[i].Y * _workMask.Width + _holes[i].X];

        // Clamps the picked source so that its patch stays inside the image.
        if (pickPixel.X < _halfPatchSize)
          pickPixel.X = _halfPatchSize;
        else if (pickPixel.X >= _workMask.Width - _halfPatchSize)
          pickPixel.X = _workMask.Width - _halfPatchSize - 1;

        // Example with half patch size 3 and height 50: Y = 1 becomes 3 and Y = 48 becomes 46.
        if (pickPixel.Y < _halfPatchSize)
          pickPixel.Y = _halfPatchSize;
        else if (pickPixel.Y >= _workMask.Height - _halfPatchSize)
          pickPixel.Y = _workMask.Height - _halfPatchSize - 1;

        _holes[i].CandidateX = pickPixel.X;
        _holes[i].CandidateY = pickPixel.Y;
      });
    }

    /// <summary>
    /// Builds the finer level's candidate map and hole list from the previous, smaller level, whose
    /// _candidates and _holes are held in locals first.
    /// </summary>
    private void UpscaleCandidates()
    {
      var prevLevelCandidates = _candidates;
      CreateCandidateMap();
      var prevLevelHoles = _holes;
      _holes = new PatchMatch[CountHolePixels()];
      // Corner-aligned ratio from new to previous size, e.g. widths 25 and 50 give 24 / 49 ≈ 0.49.
      var scaleX = (float) (prevLevelCandidates.Width - 1) / (_candidates.Width - 1);
      var scaleY = (float) (prevLevelCandidates.Height - 1) / (_candidates.Height - 1);

      int holeIndex = 0;
      // Rows run in order, so that hole indices follow row-major order as in CollectHolePixels.
      for (int dstY = 0; dstY < _workMask.Height; dstY++)
      {
        float srcY = dstY * scaleY;
        float srcX = 0;
        // Previous-level coordinates are rounded to the nearest pixel.
        int prevSrcY = (int) (srcY + 0.5f);
        for (int dstX = 0; dstX < _workMask.Width; dstX++)
        {
          if (_workMask[dstX, dstY] != 0)
          {
            int prevSrcX = (int) (srcX + 0.5f);

            int prevCandidateIndex = prevLevelCandidates[prevSrcX, prevSrcY];
            // If the matching coarse pixel is not a hole, its 3x3 neighbourhood is searched for
            // one, falling back to hole 0.
            if (prevCandidateIndex < 0)
            {
              // Use the nearest valid sample as the previous candidate
              for (int yy = -1; yy <= 1 && prevCandidateIndex < 0; yy++)
              {
                if (prevSrcY + yy < 0 || prevSrcY + yy >= prevLevelCandidates.Height) continue;
                for (int xx = -1; xx <= 1; xx++)
                {
                  if (prevSrcX + xx < 0 || prevSrcX + xx >= prevLevelCandidates.Width) continue;
                  prevCandidateIndex = prevLevelCandidates[prevSrcX + xx, prevSrcY + yy];
                  if (prevCandidateIndex >= 0) break;
                }
              }

              if (prevCandidateIndex < 0)
                prevCandidateIndex = 0;
            }

            lock (_holes)
            {
              var newHoleIndex = holeIndex++;
              // Example: with scale 24 / 49, a previous candidate x of 10 becomes (int)(10 * 49 /
              // 24 + 0.5) = 20. This need not be ValidCandidate; TryCandidate admits only valid
              // ones later.
              _holes[newHoleIndex] = new PatchMatch
              {
                X = dstX,
                Y = dstY,
                // Double the previous candidate for the current hole
                CandidateX = (int) (prevLevelHoles[prevCandidateIndex].CandidateX / scaleX + 0.5f),
                CandidateY = (int) (prevLevelHoles[prevCandidateIndex].CandidateY / scaleY + 0.5f)
              };
              _candidates[dstX, dstY] = newHoleIndex;
            }
          }

          // Column n thus maps to about n * scaleX.
          srcX += scaleX;
        }
      }
    }

    /// <summary>
    /// Sum of squared differences over all planes between the patches centred on (x,y) and
    /// (cx,cy), skipping offsets where either pixel lies outside the image. It stops after the
    /// patch row that reaches maxDist, as the candidate is then rejected anyway.
    /// </summary>
    private float PatchDist(int x, int y, int cx, int cy, float maxDist)
    {
      // Offsets outside the image add nothing, so a border-clipped patch sums fewer terms.
      float dist = 0;
      int width = _workBitmap.Width, height = _workBitmap.Height;
      for (int yy = -_halfPatchSize; yy <= _halfPatchSize; yy++)
      {
        int py = y + yy, cpy = cy + yy;
        if (py < 0 || py >= height || cpy < 0 || cpy >= height) continue;
        for (int xx = -_halfPatchSize; xx <= _halfPatchSize; xx++)
        {
          int px = x + xx, cpx = cx + xx;
          if (px < 0 || px >= width || cpx < 0 || cpx >= width) continue;
          for (int p = 0; p < _workBitmap.PlaneCount; p++)
          {
            float d = _workBitmap[p][px, py] - _workBitmap[p][cpx, cpy];
            dist += d * d;
          }
        }
        if (dist >= maxDist) break;
      }
      return dist;
    }
  }
}
