/*
 * Resamples SrcBitmap into DstBitmap through two per-pixel lookup maps built from a pair of
 * displacement functions. Each function takes a pixel position normalised to [-1, 1] on both axes
 * and returns a displacement in the same units. PrepareMappingFixedPoint or PrepareMappingInteger
 * evaluates the functions over the grid into HorzDisplacementMap and VertDisplacementMap, and
 * ApplyFixedPoint or ApplyInteger then fetches one source pixel per destination pixel. Mirror,
 * Flip and the rotate methods only rewrap the stored functions and leave built maps as they are,
 * so the maps must be prepared again afterwards.
 */
using System;
using System.Threading.Tasks;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Operations
{
    #region Class DisplacementMapIntOperation

    public class DisplacementMapIntOperation : IDisplacementMapOperation
    {
        public LinearBitmap32 SrcBitmap, DstBitmap;
        public LinearBitmap32 HorzDisplacementMap, VertDisplacementMap;
        /// <summary>
        /// The transform methods replace these with lambdas that capture the previous functions, so
        /// successive calls compose.
        /// </summary>
        private Func<float, float, float> _dx, _dy;

        #region Constructors

        public DisplacementMapIntOperation()
        {
        }

        public DisplacementMapIntOperation(DisplacementMapIntOperation source)
        {
            _dx = source._dx;
            _dy = source._dy;
            // The maps are shared by reference, and CreateMaps reuses an existing map object
            // through New, so preparing maps on either copy rewrites them for both.
            HorzDisplacementMap = source.HorzDisplacementMap;
            VertDisplacementMap = source.VertDisplacementMap;
        }

        #endregion Constructors

        public void SetFunctions(Func<float, float, float> dx, Func<float, float, float> dy)
        {
            _dx = dx;
            _dy = dy;
            HorzDisplacementMap = null;
            VertDisplacementMap = null;
        }

        public void Mirror()
        {
            var dx = this._dx;
            var dy = this._dy;
            // x plus the new displacement equals -x + dx(-x, y), the position the old function
            // gave for the mirrored column; x = 0.5 samples -0.5 + dx(-0.5, y).
            _dx = (x, y) => -x - x + dx(-x, y);
            _dy = (x, y) => dy(-x, y);
        }

        public void Flip()
        {
            var dx = this._dx;
            var dy = this._dy;
            _dx = (x, y) => dx(x, -y);
            _dy = (x, y) => -y - y + dy(x, -y);
        }

        public void Rotate180()
        {
            Mirror();
            Flip();
        }

        public void RotateFunc90()
        {
            var dx = this._dx;
            var dy = this._dy;
            _dx = (x, y) => dy(y, x);
            _dy = (x, y) => dx(y, x);
        }

        public void RotateFunc180()
        {
            var dx = this._dx;
            var dy = this._dy;
            _dx = (x, y) => dx(x, -y);
            _dy = (x, y) => dy(-x, y);
        }

        public void RotateFunc270()
        {
            RotateFunc90();
            RotateFunc180();
        }

        private void CreateMaps(ref int width, ref int height)
        {
            // Sizes below 2 fall back to the source size; a size of 1 would make hw or hh zero and
            // the 1/hw scale infinite.
            if (width < 2)
                width = SrcBitmap.Width;
            if (height < 2)
                height = SrcBitmap.Height;

            if (HorzDisplacementMap == null) HorzDisplacementMap = new LinearBitmap32();
            HorzDisplacementMap.New(width, height);
            if (VertDisplacementMap == null) VertDisplacementMap = new LinearBitmap32();
            VertDisplacementMap.New(width, height);
        }

        public void PrepareMappingFixedPoint(Func<float, float, float> dx = null, Func<float, float, float> dy = null, int width = 0, int height = 0)
        {
            if (dx == null) dx = _dx;
            if (dy == null) dy = _dy;
            CreateMaps(ref width, ref height);

            // Pixel 0 maps to -1 and pixel width-1 maps to +1: for width 5, hw = 2 and sx = 0.5,
            // so x = 4 gives nx = 1 and a displacement of 1 spans half the image.
            var hw = (width - 1) * 0.5f;
            var hh = (height - 1) * 0.5f;
            float sx = 1f / hw, sy = 1f / hh;

            Parallel.For(
                0, height, y =>
                {
                    var ny = y * sy - 1f;
                    for (int x = 0; x < width; x++)
                    {
                        var nx = x * sx - 1f;
                        // Stores the pixel position times 256, rounded, which keeps 1/256-pixel
                        // precision: dx = 0.25 at x = 1 with hw = 2 stores (0.5 + 1) * 256 = 384.
                        // There is no clamping on this path.
                        HorzDisplacementMap[x, y] = ((dx(nx, ny) * hw + x) * 256).Round();
                        VertDisplacementMap[x, y] = ((dy(nx, ny) * hh + y) * 256).Round();
                    }
                });
        }

        public void PrepareMappingInteger(Func<float, float, float> dx = null, Func<float, float, float> dy = null, int width = 0, int height = 0)
        {
            if (dx == null) dx = _dx;
            if (dy == null) dy = _dy;
            CreateMaps(ref width, ref height);

            var hw = (width - 1) * 0.5f;
            var hh = (height - 1) * 0.5f;
            float sx = 1f / hw, sy = 1f / hh;

            Parallel.For(
                0, height, y =>
                {
                    var ny = y * sy - 1f;
                    for (int x = 0; x < width; x++)
                    {
                        var nx = x * sx - 1f;
                        // Adding 0.5 before the int cast rounds non-negative positions to the
                        // nearest pixel, and the clamp keeps every entry a valid column or row for
                        // ApplyInteger.
                        HorzDisplacementMap[x, y] = ((int)(dx(nx, ny) * hw + x + .5f)).EnsureRange(0, width - 1);
                        VertDisplacementMap[x, y] = ((int)(dy(nx, ny) * hh + y + .5f)).EnsureRange(0, height - 1);
                    }
                });
        }

        public void ApplyFixedPoint()
        {
            if (HorzDisplacementMap == null || VertDisplacementMap == null)
            {
                PrepareMappingFixedPoint();
            }

            DstBitmap.New(SrcBitmap.Width, SrcBitmap.Height);

            Parallel.For(
                0, DstBitmap.Height, y =>
                {
                    for (int x = 0; x < DstBitmap.Width; x++)
                    {
                        DstBitmap[x, y] = SrcBitmap.GetPixelInterpolate(HorzDisplacementMap[x, y], VertDisplacementMap[x, y]);
                    }
                });
        }

        /// <summary>
        /// Reads the maps as whole-pixel coordinates, in the form PrepareMappingInteger writes
        /// them; it never builds maps itself, so that call must come first. Each row is written
        /// through a pointer pinned at the start of row y in DstBitmap.Map.
        /// </summary>
        public unsafe void ApplyInteger()
        {
            DstBitmap.New(SrcBitmap.Width, SrcBitmap.Height);

            Parallel.For(
                0, DstBitmap.Height, y =>
                {
                    fixed (int* dm = &DstBitmap.Map[y * DstBitmap.Width])
                    {
                        for (int x = 0; x < DstBitmap.Width; x++)
                        {
                            dm[x] = SrcBitmap[HorzDisplacementMap[x, y], VertDisplacementMap[x, y]];
                        }
                    }
                });
        }
    }

    #endregion Class DisplacementMapIntOperation
}
