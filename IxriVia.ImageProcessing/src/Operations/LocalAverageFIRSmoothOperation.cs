/*
 * Computes box-filter means per plane from a summed-area table, at constant cost per pixel.
 * BitmapRectSumLookup holds one plane's table and answers rectangle sums and clipped window means.
 * LocalAverageFIRSmoothOperation keeps one table per plane across Apply calls and discards them
 * only in SourceChanged, so FilterSize can change without rebuilding the tables.
 */
using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    internal partial class BitmapRectSumLookup
    {
        private BitmapPlane _sumLUT;
        private int _width, _height, _halfSize;
        private float _meanScale;
        public BitmapPlane SumLUT { get { return _sumLUT; } }

        public int FilterSize
        {
            get { return _halfSize * 2 + 1; }
            set
            {
                // An even size rounds up to the next odd one: 4 gives _halfSize 2 and a 5 × 5
                // window.
                _halfSize = value / 2;
                _meanScale = 1f / (_halfSize * 2 + 1).Sqr();
            }
        }
        /// <summary>
        /// Returns the inclusive rectangle sum by inclusion-exclusion; the x1 == 0 and y1 == 0
        /// branches drop the terms that would index row or column -1.
        /// </summary>
        private double Sum(int x1, int y1, int x2, int y2)
        {
            if (x1 == 0)
            {
                if (y1 == 0)
                    return _sumLUT[x2, y2];
                return _sumLUT[x2, y2] - _sumLUT[x2, y1 - 1];
            }
            if (y1 == 0)
            {
                return _sumLUT[x2, y2] - _sumLUT[x1 - 1, y2];
            }
            return _sumLUT[x2, y2] - _sumLUT[x1 - 1, y2] - _sumLUT[x2, y1 - 1] + _sumLUT[x1 - 1, y1 - 1];
        }

        public float LocalMean(int x, int y)
        {
            if (x >= _halfSize && y >= _halfSize && x < _width - _halfSize && y < _height - _halfSize)
            {
                return (float)(Sum(x - _halfSize, y - _halfSize, x + _halfSize, y + _halfSize) * _meanScale);
            }
            // Near the border the window is clipped and divided by its real pixel count: at (0, 0)
            // with _halfSize 1 it covers 2 × 2 pixels and divides by 4.
            var x1 = x - _halfSize;
            if (x1 < 0) x1 = 0;
            var y1 = y - _halfSize;
            if (y1 < 0) y1 = 0;
            var x2 = x + _halfSize;
            if (x2 >= _width) x2 = _width - 1;
            var y2 = y + _halfSize;
            if (y2 >= _height) y2 = _height - 1;
            return (float)(Sum(x1, y1, x2, y2) / ((x2 - x1 + 1) * (y2 - y1 + 1)));
        }

        public BitmapRectSumLookup(BitmapPlane source)
        {
            _width = source.Width;
            _height = source.Height;
            _sumLUT = new BitmapPlane(_width, _height);
            // Each entry is the running sum of its row plus the entry above it.
            for (int y = 0; y < _height; y++)
            {
                double rowSum = 0;
                for (int x = 0; x < _width; x++)
                {
                    rowSum += source[x, y];
                    // Entry (x, y) therefore holds the sum of all source pixels whose coordinates
                    // are at most x and at most y.
                    _sumLUT[x, y] = (float)(rowSum + (y > 0 ? _sumLUT[x, y - 1] : 0));
                }
            }
        }
    }

    public class LocalAverageFIRSmoothOperation : BitmapOperation
    {
        private BitmapRectSumLookup[] _sumLUT;
        public int FilterSize;

        public override void SourceChanged()
        {
            _sumLUT = null;
        }

        public override void Apply()
        {
            // The array is sized by the source's plane count, and each plane's table is built on
            // that plane's first ApplyToPlane call.
            if (_sumLUT == null)
                _sumLUT = new BitmapRectSumLookup[GetSource().PlaneCount];
            base.Apply();
        }

        protected override unsafe void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane, int iPlane)
        {
            if (_sumLUT[iPlane] == null)
                _sumLUT[iPlane] = new BitmapRectSumLookup(srcPlane);
            var sumLUT = _sumLUT[iPlane];
            sumLUT.FilterSize = FilterSize;
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            Parallel.For(0, dstPlane.Height, y =>
                {
                    fixed (float* p = &(dstPlane.Elements[y, 0]))
                    {
                        var w = dstPlane.Width;
                        var t = p;
                        for (int x = 0; x < w; x++, t++)
                            *t = sumLUT.LocalMean(x, y);
                    }
                });
        }
    }
}
