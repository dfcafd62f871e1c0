/*
 * Smooths each plane of a bitmap with a Gaussian whose horizontal and vertical widths shrink where
 * the image varies locally, so flat areas blur while edges stay sharp. Apply first measures
 * per-pixel standard deviations along rows and along columns of one grey plane, caches them in
 * _localStdDevX and _localStdDevY, and then runs base.Apply, with ApplyToPlane reading those
 * caches. Each heavy step first tries a native core in ImageProcessingAmp through TryExternal and
 * falls back to parallel managed loops. ProgressCallback receives percentages from 0 to 100.
 */
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using IxriVia.Win32;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    public partial class AdaptiveGaussFilterOperation : BitmapOperation
    {
        /// <summary>
        /// Always odd once set through WindowSize, so the window has a centre pixel and half =
        /// _windowSize / 2 pixels on each side.
        /// </summary>
        private int _windowSize = 5;
        public BitmapPlanePool Pool;
        public Action<float> ProgressCallback;
        public float LuminanceSmoothStrength = 10;
        public float ChrominanceSmoothStrength = 10;
        /// <summary>
        /// Row-wise and column-wise local deviations of the grey plane, kept between Apply calls
        /// and rebuilt only when _updateLocalStdDev is set or a plane is missing.
        /// </summary>
        private BitmapPlane _localStdDevX;
        private BitmapPlane _localStdDevY;
        /// <summary>
        /// Set by WindowSize and SourceChanged; cleared only after a complete base.Apply.
        /// </summary>
        private bool _updateLocalStdDev;
        /// <summary>
        /// Denominator of the filter progress: height times plane count, so 3 planes of 100 rows
        /// give 300, and after 150 finished rows the callback gets 30 + 70 × 150 / 300 = 65.
        /// </summary>
        private int _totalLines;
        /// <summary>
        /// Volatile because the rows of Parallel.For increment it concurrently through Interlocked.
        /// </summary>
        private volatile int _progressLines;
        public int WindowSize
        {
            get { return _windowSize; }
            set
            {
                if (value != _windowSize)
                {
                    _updateLocalStdDev = true;
                    // The low bit is forced on, so 4 becomes 5 and 6 becomes 7.
                    _windowSize = value | 1;
                }
            }
        }
        /// <summary>
        /// Null after a successful Apply; otherwise the message of the last native failure that
        /// sent a step to the managed path.
        /// </summary>
        public string ExternalOpError { get; private set; }

        /// <summary>
        /// Native version of the managed filter loop in ApplyToPlane; a non-zero return points to
        /// an error text that ThrowIfFailed turns into an exception.
        /// </summary>
        [DllImport("ImageProcessingAmp", EntryPoint = "AdaptiveGaussFilterCore")]
        private static extern unsafe IntPtr AdaptiveGaussFilterCore(float* src, float* dst, float* localStdDevX,
            float* localStdDevY, int width, int height, int windowSize, float smoothStrength);

        /// <summary>
        /// Native version of the managed row deviation, given the uniform kernel built by the
        /// managed method.
        /// </summary>
        [DllImport("ImageProcessingAmp", EntryPoint = "ComputeLocalStdDevX")]
        private static extern unsafe IntPtr ComputeLocalStdDevX(float* src, float* localStdDevX, float* kernel,
            int width, int height, int windowSize);

        /// <summary>
        /// Column deviations are found by transposing, so columns become rows, running the row
        /// routine and transposing the result back. The transposed copy doubles as work plane,
        /// since it is discarded afterwards.
        /// </summary>
        private void ComputeLocalStdDevY(BitmapPlane srcPlane, BitmapPlane localStdDevY)
        {
            BitmapPlane transposed = Pool.Get(srcPlane.Height, srcPlane.Width);
            BitmapPlane transposedLocalStdDevPlane = Pool.Get(transposed);
            srcPlane.TransposeTo(transposed);
            ComputeLocalStdDevX(transposed, transposedLocalStdDevPlane, transposed);
            Pool.Put(transposed);
            transposedLocalStdDevPlane.TransposeTo(localStdDevY);
            Pool.Put(transposedLocalStdDevPlane);
        }

        /// <summary>
        /// Returns the cached deviation planes to the pool and flags a recomputation, so a new
        /// source never reuses deviations of the old one.
        /// </summary>
        public override void SourceChanged()
        {
            base.SourceChanged();
            _updateLocalStdDev = true;
            if (Pool != null)
            {
                Pool.Put(ref _localStdDevY);
                Pool.Put(ref _localStdDevX);
            }
        }
        
        public override void Apply()
        {
            ExternalOpError = null;
            if (ProgressCallback != null)
            {
                ProgressCallback(0);
            }

            PlanarBitmap srcBitmap = GetSource(),
                         oldSrcBitmap = SrcBitmap;
            ColorSpaceConversionOperation convertToYUVOperation = null;
            BitmapPlane grayPlane;
            // A pool created only for this call is dropped again in finally; a pool supplied by
            // the caller is kept.
            bool trulyNewPool = Pool == null;
            if (trulyNewPool)
            {
                Pool = new BitmapPlanePool();
            }
            try
            {
                // Separate luma and chroma strengths only matter in YCbCr, so such an RGB source
                // is converted into a pooled bitmap that temporarily becomes SrcBitmap. Plane 0 is
                // then the luma that ApplyToPlane filters with LuminanceSmoothStrength.
                if (srcBitmap.PlaneCount == 3 && LuminanceSmoothStrength != ChrominanceSmoothStrength)
                {
                    convertToYUVOperation = new ColorSpaceConversionOperation()
                    {
                        SrcBitmap = srcBitmap,
                        DstBitmap = SrcBitmap = srcBitmap = Pool.Get(srcBitmap),
                        Trans = ColorSpaceConversionOperation.YCbCrTransform
                    };
                    convertToYUVOperation.Apply();
                    if (ProgressCallback != null)
                    {
                        ProgressCallback(5);
                    }
                }
                // Takes the cached planes back from the pool's candidates before they are read or
                // rewritten.
                Pool.RemoveCandidate(_localStdDevX);
                Pool.RemoveCandidate(_localStdDevY);
                if (_localStdDevY == null || _updateLocalStdDev)
                {
                    _updateLocalStdDev = true;
                    // A single plane, or the luma after conversion, serves directly as grey plane;
                    // otherwise a grayscale plane is built from the pool.
                    if (srcBitmap.PlaneCount == 1 || convertToYUVOperation != null)
                    {
                        grayPlane = srcBitmap[0];
                    }
                    else
                    {
                        grayPlane = ConvertToGrayscaleOperation.ConvertToGrayscale(srcBitmap, false, Pool);
                        if (ProgressCallback != null)
                        {
                            ProgressCallback(5);
                        }
                    }

                    if (_localStdDevX == null)
                    {
                        _localStdDevX = Pool.Get(grayPlane);
                    }
                    if (_localStdDevY == null)
                    {
                        _localStdDevY = Pool.Get(grayPlane);
                    }
                    // Both directions are computed concurrently. For the row direction, the first
                    // destination plane is used as scratch when it is distinct from the source;
                    // otherwise a pooled plane is taken.
                    Parallel.Invoke(() =>
                    {
                        ComputeLocalStdDevX(grayPlane, _localStdDevX, (srcBitmap != DstBitmap && DstBitmap.PlaneCount >= 1) ? DstBitmap[0] : Pool.Get(grayPlane));
                    }, () =>
                    {
                        ComputeLocalStdDevY(grayPlane, _localStdDevY);
                    });

                    if (ProgressCallback != null)
                    {
                        ProgressCallback(30);
                    }
                }

                _totalLines = srcBitmap.Height*srcBitmap.PlaneCount;
                _progressLines = 0;

                // Filters every plane through ApplyToPlane, which needs both deviation planes in
                // place.
                base.Apply();
                _updateLocalStdDev = false;

                if (convertToYUVOperation != null)
                {
                    // The inverted transform brings the filtered YCbCr planes of DstBitmap back to
                    // the original colour space.
                    convertToYUVOperation.Trans = convertToYUVOperation.Trans.Invert();
                    convertToYUVOperation.SrcBitmap = null;
                    convertToYUVOperation.DstBitmap = DstBitmap;
                    convertToYUVOperation.Apply();
                }
                // Offers the deviation planes back to the pool with SourceChanged as callback, so
                // they stay cached for the next Apply.
                Pool.PutCandidate(_localStdDevX, SourceChanged);
                Pool.PutCandidate(_localStdDevY, SourceChanged);

                if (ProgressCallback != null)
                {
                    ProgressCallback(100);
                }
            }
            finally
            {
                // Runs even on failure, so the temporary YCbCr bitmap never stays in SrcBitmap.
                SrcBitmap = oldSrcBitmap;
                if (trulyNewPool)
                {
                    Pool = null;
                }
            }
        }
        
        /// <summary>
        /// One normalised filter of _windowSize taps for one sigma of the lookup table.
        /// </summary>
        private struct TGaussLUTEntry
        {
            public float[] Filter;
        }

        /// <summary>
        /// Runs a native core. False when it cannot run (no library, no device: ExternalOpError
        /// says why), and the caller then takes the managed path.
        /// </summary>
        private bool TryExternal(Func<IntPtr> core)
        {
            // After a load failure has disabled the native library, every later call goes straight
            // to the managed path.
            if (AMP.Status == AMPStatus.Disabled) return false;
            try
            {
                AMPNotSupported.ThrowIfFailed(core());
                return true;
            }
            catch (Exception ex) when (AMP.IsExternalFailure(ex))
            {
                ExternalOpError = AMP.ExternalFailed(ex);
                return false;
            }
        }

        /// <summary>
        /// Standard deviation of each pixel along its row in a window of WindowSize: the window
        /// mean goes to localStdDevX, the squared deviations to workPlane (which may be srcPlane),
        /// and their window mean, rooted, to localStdDevX. Borders repeat the edge pixels.
        /// </summary>
        private unsafe void ComputeLocalStdDevX(BitmapPlane srcPlane, BitmapPlane localStdDevX, BitmapPlane workPlane)
        {
            int width = srcPlane.Width, height = srcPlane.Height, half = _windowSize / 2;
            // Uniform kernel, so each window sum is a plain mean: a window of 5 gives 0.2 per tap.
            var kernel = new float[_windowSize];
            for (int i = 0; i < kernel.Length; i++) kernel[i] = 1f / _windowSize;
            localStdDevX.New(width, height);
            // The lambda pins the arrays only for the native call; on success workPlane is not
            // touched at all.
            if (TryExternal(() =>
            {
                fixed (float* src = &srcPlane.Elements[0, 0], dst = &localStdDevX.Elements[0, 0], k = kernel)
                    return ComputeLocalStdDevX(src, dst, k, width, height, _windowSize);
            })) return;
            workPlane.New(width, height);
            Func<BitmapPlane, int, int, float> windowMean = (plane, x, y) =>
            {
                float sum = 0;
                for (int i = -half; i <= half; i++) sum += kernel[i + half] * plane[(x + i).EnsureRange(0, width - 1), y];
                return sum;
            };
            Parallel.For(0, height, y =>
            {
                for (int x = 0; x < width; x++) localStdDevX[x, y] = windowMean(srcPlane, x, y);
                // Each pixel is squared against its own window mean, and the next loop averages
                // these squares over the window again before the root is taken.
                for (int x = 0; x < width; x++) workPlane[x, y] = (srcPlane[x, y] - localStdDevX[x, y]).Sqr();
                for (int x = 0; x < width; x++) localStdDevX[x, y] = (float)Math.Sqrt(windowMean(workPlane, x, y));
            });
        }

        /// <summary>
        /// Gauss-smooths each pixel over the window with a horizontal and a vertical sigma of its
        /// own: up to half the window where the local deviation along that direction is small
        /// against the strength (Luminance for plane 0, Chrominance for the others; 0 leaves the
        /// plane as it is), falling off across edges. The filters come from a table of sigmas.
        /// </summary>
        protected override unsafe void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane, int planeIndex)
        {
            var strength = planeIndex == 0 ? LuminanceSmoothStrength : ChrominanceSmoothStrength;
            int width = srcPlane.Width, height = srcPlane.Height, half = _windowSize / 2;
            if (strength <= 0)
            {
                dstPlane.Assign(srcPlane);
                return;
            }
            dstPlane.New(width, height);
            if (TryExternal(() =>
            {
                fixed (float* src = &srcPlane.Elements[0, 0], dst = &dstPlane.Elements[0, 0],
                       devX = &_localStdDevX.Elements[0, 0], devY = &_localStdDevY.Elements[0, 0])
                    return AdaptiveGaussFilterCore(src, dst, devX, devY, width, height, _windowSize, strength);
            })) return;

            // Entry s has sigma half × s / 63: entry 0 is the identity filter, entry 63 has sigma
            // equal to half. The index rounds 63 × strength / (strength + 1000 × dev); with
            // strength 10 and dev 0.09 that is 6.3, giving entry 6 and sigma about 0.19 for a
            // window of 5.
            var lut = new TGaussLUTEntry[GaussLUTSize];
            for (int s = 0; s < lut.Length; s++)
            {
                float sigma = half * s / (lut.Length - 1f), sum = 0;
                lut[s].Filter = new float[_windowSize];
                for (int i = -half; i <= half; i++)
                    sum += lut[s].Filter[i + half] = sigma == 0 ? (i == 0 ? 1 : 0) : (float)Math.Exp(-i * i / (2 * sigma * sigma));
                for (int i = 0; i < _windowSize; i++) lut[s].Filter[i] /= sum;
            }
            // A deviation of strength/1000 halves the sigma.
            Func<float, float[]> filter = dev => lut[(int)((lut.Length - 1) * strength / (strength + 1000 * dev) + 0.5f)].Filter;
            // Each row in the window is first filtered horizontally with filterX, and the row sums
            // are then weighted vertically with filterY, which costs window² multiplications per
            // pixel. Out-of-range rows and columns are clamped to the edge.
            Parallel.For(0, height, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    float[] filterX = filter(_localStdDevX[x, y]), filterY = filter(_localStdDevY[x, y]);
                    float sum = 0;
                    for (int j = -half; j <= half; j++)
                    {
                        int yy = (y + j).EnsureRange(0, height - 1);
                        float rowSum = 0;
                        for (int i = -half; i <= half; i++)
                            rowSum += filterX[i + half] * srcPlane[(x + i).EnsureRange(0, width - 1), yy];
                        sum += filterY[j + half] * rowSum;
                    }
                    dstPlane[x, y] = sum;
                }
                // Managed rows map onto 30 to 100 percent, after the 30 reached when the
                // deviations are ready.
                if (ProgressCallback != null)
                    ProgressCallback(30 + 70f * Interlocked.Increment(ref _progressLines) / _totalLines);
            });
        }

        /// <summary>
        /// Number of sigmas between 0 and half that the filter table holds.
        /// </summary>
        private const int GaussLUTSize = 64;
    }
}
