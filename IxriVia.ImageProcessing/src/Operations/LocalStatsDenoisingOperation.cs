/*
 * Denoises a bitmap by replacing each pixel with a Gaussian-weighted mean of its neighbours. Each
 * neighbour's weight also depends on a smoothed copy of the image and on that copy's horizontal
 * and vertical differences. Apply linearises gamma, moves 3-plane images to YCbCr when needed,
 * computes or reuses the smoothed copy in _smoothStat, builds the kernel, and runs the per-plane
 * pass. That pass uses the native LocalStatsDenoisingFilterCore when possible, or a managed
 * version otherwise. The smoothed copy stays cached between calls until SourceChanged drops it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    public partial class LocalStatsDenoisingOperation : BitmapFlexOperation
    {
        public BitmapPlanePool Pool;
        public System.Action<float> ProgressCallback;

        private PlanarBitmap _smoothStat;
        private MatrixFloat _kernel;
        private int _progress;
        private float _localStatsSmoothing = 2;

        public float FilterWeight = 1, Sigma = 5;

        public float LocalStatsSmoothing
        {
            get { return this._localStatsSmoothing; }
            set
            {
                if (value != this._localStatsSmoothing)
                {
                    this._localStatsSmoothing = value;
                    // The cached smoothed copy was built with the old smoothing value, so it is
                    // dropped.
                    this.SourceChanged();
                }
            }
        }

        public float SmoothStatWeight = 10;
        public float EdgeStatWeight = 10;
        private float _chrominanceMultiplier = 1;

        public float ChrominanceMultiplier
        {
            get
            {
                return _chrominanceMultiplier;
            }
            set
            {
                // The cache is invalidated only when the value crosses 1, because that switches
                // the YCbCr conversion the cache is built from. Going from 0.5 to 0.8 keeps the
                // cache, since the multiplier itself only weights the non-luma planes.
                if ((_chrominanceMultiplier == 1) != (value == 1))
                    SourceChanged();
                _chrominanceMultiplier = value;
            }
        }

        public override void SourceChanged()
        {
            base.SourceChanged();
            // Without a pool the cached copy is simply dropped; with one, it is returned through
            // Pool.Put(ref ...).
            if (Pool == null)
            {
                _smoothStat = null;
                return;
            }

            if (_smoothStat != null)
                Pool.Put(ref _smoothStat);
        }

        public string ExternalOpError { get; private set; }
        [DllImport("ImageProcessingAmp", EntryPoint = "LocalStatsDenoisingFilterCore")]
        unsafe static extern IntPtr LocalStatsDenoisingFilterCore(float* src, float* dst, float* localStats0, float* kernel,
            int width, int height, int kernelSize, float smoothWeight, float edgeWeight, float filterWeight);

        public override void Apply()
        {
            ExternalOpError = null;
            // When no filtering is needed, the source is copied to DstBitmap unchanged, or nothing
            // happens when working in place.
            if (FilterWeight == 0 || float.IsPositiveInfinity(SmoothStatWeight) || float.IsPositiveInfinity(EdgeStatWeight))
            {
                if (SrcBitmap != null && SrcBitmap != DstBitmap)
                    DstBitmap.Assign(SrcBitmap);
                return;
            }
            // This pairs with the PutCandidate call at the end of Apply and uses the same plane,
            // _smoothStat[0], as its key.
            if (Pool != null && _smoothStat != null)
                Pool.RemoveCandidate(_smoothStat[0]);

            new SetGammaOperation()
            {
                SrcBitmap = SrcBitmap,
                DstBitmap = DstBitmap,
                ConvertPixels = true,
                NewGamma = 1
            }.Apply();

            ColorSpaceConversionOperation reconvert = null;
            // The conversion runs on DstBitmap, so the smoothed copy is computed from YCbCr
            // planes; the inverted transform converts back at the end.
            if (ChrominanceMultiplier != 1 && DstBitmap.PlaneCount == 3)
            {
                reconvert = new ColorSpaceConversionOperation();
                reconvert.Trans = ColorSpaceConversionOperation.YCbCrTransform;
                reconvert.DstBitmap = DstBitmap;
                reconvert.Apply();
            }
            if (_smoothStat == null)
                new IIRSmoothOperation()
                {
                    FilterSize = LocalStatsSmoothing,
                    SrcBitmap = DstBitmap,
                    DstBitmap = _smoothStat = Pool == null ? new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma) : Pool.Get(DstBitmap)
                }.Apply();
            // The kernel size is always odd; Sigma 5 gives 15.
            _kernel = TextureGenerator.CreateGaussTexture((int)(Sigma * 3) | 1, Sigma);
            var source = SrcBitmap;
            try
            {
                this.SrcBitmap = null;
                _progress = 0;
                base.Apply();
            }
            finally
            {
                // Restoring SrcBitmap in finally means an exception in the base pass doesn't leave
                // it null.
                SrcBitmap = source;
            }
            _kernel = null;
            if (Pool != null)
                Pool.PutCandidate(_smoothStat[0], () => Pool.Put(ref _smoothStat));
            if (reconvert != null)
            {
                reconvert.Trans = reconvert.Trans.Invert();
                reconvert.Apply();
            }
            if (ProgressCallback != null)
                ProgressCallback(100);
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane, int planeIndex)
        {
            // A Sigma of 0 or below skips the weighted pass and outputs the smoothed copy for this
            // plane.
            if (Sigma <= 0)
            {
                ((MatrixFloat)dstPlane).Assign(_smoothStat[planeIndex]);
                return;
            }
            dstPlane.New(srcPlane.Width, srcPlane.Height, Pool);
            // Plane 0 is weighted by 1 and the other planes by the chrominance multiplier.
            WeightedSmoothFilterPlaneExternal(srcPlane, dstPlane, _smoothStat[planeIndex], planeIndex == 0 ? 1 : _chrominanceMultiplier);
        }

        private void WeightedSmoothFilterPlane(BitmapPlane srcPlane, BitmapPlane dstPlane, BitmapPlane smoothPlane, float weightMultiplier)
        {
            var localStats = new PlanarBitmap(3, 1);
            localStats[0] = Pool == null ? new BitmapPlane(smoothPlane) : Pool.Clone(smoothPlane);
            var fir = new FIRFilterOperation();
            fir.SrcBitmap = new PlanarBitmap(smoothPlane, 1);
            fir.DstBitmap = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
            // This is a 3-tap difference kernel scaled by the edge weight; after Transpose, the
            // same kernel gives the vertical difference in localStats[2].
            fir.Kernel = new MatrixFloat(new float[,] {
                { -EdgeStatWeight * weightMultiplier, 0, EdgeStatWeight * weightMultiplier }
            });
            fir.Apply();
            localStats[1] = fir.DstBitmap[0];
            fir.DstBitmap = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
            fir.Kernel.Transpose();
            fir.Apply();
            localStats[2] = fir.DstBitmap[0];
            localStats[0].Mult(SmoothStatWeight * weightMultiplier);
            var halfSizeX = _kernel.NCols / 2;
            var halfSizeY = _kernel.NRows / 2;
            Parallel.For(0, srcPlane.Height, y =>
            {
                for (int x = 0; x < srcPlane.Width; x++)
                {
                    var weightSum = 0f;
                    var weightedValueSum = 0f;
                    for (int i = -halfSizeY; i <= halfSizeY; i++)
                    {
                        var yi = (y + i).EnsureRange(0, srcPlane.Height - 1);
                        foreach (int j in TextureGenerator.DiscRowOffsets(_kernel.NRows, i + halfSizeY))
                        {
                            var xj = (x + j).EnsureRange(0, srcPlane.Width - 1);
                            // Neighbour weight is the Gaussian tap times (scaled smoothed value +
                            // (horizontal + vertical difference) × the centre-minus-neighbour
                            // step); both differences multiply the same step.
                            var weight = _kernel[i + halfSizeY, j + halfSizeX] *
                            (localStats[0][xj, yi] +
                            localStats[1][xj, yi] * (srcPlane[x, y] - srcPlane[xj, yi]) +
                            localStats[2][xj, yi] * (srcPlane[x, y] - srcPlane[xj, yi]));
                            weightSum += weight;
                            weightedValueSum += weight * srcPlane[xj, yi];
                        }
                    }
                    // If every weight is zero, weightSum is zero and the division produces NaN or
                    // infinity.
                    dstPlane[x, y] = RealMath.Interpolate(srcPlane[x, y], weightedValueSum / weightSum, FilterWeight);
                }
            });
            // Returns all three local-stat planes, including the clone of smoothPlane, to the
            // pool.
            if (Pool != null)
                Pool.Put(ref localStats);
        }

        /// <summary>
        /// Runs the native LocalStatsDenoisingFilterCore, or WeightedSmoothFilterPlane when it
        /// cannot run (no library, no device: ExternalOpError says why).
        /// </summary>
        private unsafe void WeightedSmoothFilterPlaneExternal(BitmapPlane srcPlane, BitmapPlane dstPlane, BitmapPlane smoothPlane, float weightMultiplier)
        {
            // When AMP is disabled, the managed version runs directly.
            if (AMP.Status != AMPStatus.Disabled)
                try
                {
                    // Whole planes are passed as pointers to their first element, with only the
                    // kernel's row count given as its size.
                    fixed (float* src = &srcPlane.Elements[0, 0], dst = &dstPlane.Elements[0, 0], localStats0 = &smoothPlane.Elements[0, 0], kernel = &_kernel.Elements[0, 0])
                        AMPNotSupported.ThrowIfFailed(LocalStatsDenoisingFilterCore(src, dst, localStats0, kernel, srcPlane.Width, srcPlane.Height, _kernel.NRows,
                            SmoothStatWeight * weightMultiplier, EdgeStatWeight * weightMultiplier, FilterWeight));
                    return;
                }
                catch (Exception ex) when (AMP.IsExternalFailure(ex))
                {
                    // Only failures accepted by AMP.IsExternalFailure are caught; the reason goes
                    // into ExternalOpError and the managed version runs instead, while other
                    // exceptions propagate.
                    ExternalOpError = AMP.ExternalFailed(ex);
                }
            WeightedSmoothFilterPlane(srcPlane, dstPlane, smoothPlane, weightMultiplier);
        }
    }
}
