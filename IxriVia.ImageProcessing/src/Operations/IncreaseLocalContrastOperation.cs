/*
 * Raises local contrast in a planar bitmap by stretching each pixel between a local minimum and
 * maximum, or outputs one of the intermediate planes that stretch uses. Apply first picks a
 * working input: a gamma-converted copy, the destination's own content, or the source itself. For
 * stretch modes it may build an edge plane from a grayscale version, then reduces the colour
 * planes to per-pixel min and max component planes. It filters those into local min and max planes
 * by IIR, FIR, vertical-band or linear-gradient methods, limits their spread by MaxContrast, then
 * stretches and tone-adjusts every plane in parallel. Cached planes persist between Apply calls
 * and are rebuilt only when a setter or SourceChanged drops them or raises the recompute flag; a
 * BitmapPlanePool supplies and takes back their storage.
 */
using IxriVia.Utilities;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using IxriVia.ImageProcessing;
using System.Drawing;
using System.Drawing.Imaging;
using Real = System.Single;
using static IxriVia.ImageProcessing.Operations.IIRFilterExtensions;

namespace IxriVia.ImageProcessing.Operations
{
    public partial class IncreaseLocalContrastOperation : BitmapOperation
    {
        /// <summary>
        /// The first three values, RGB_Vertical, Gray, Gray_Vertical and HorizontalGradient stretch
        /// the image between local min and max planes; IIRMin, IIRMax, FIRMin, FIRMax and
        /// EdgeDetect instead write an intermediate plane per channel through ApplyToPlane.
        /// </summary>
        public enum OperationType
        {
            IIRIncreaseLocalContrast,
            FIRIncreaseLocalContrast,            
            AutoVerticalGradient,
            IIRMin,
            IIRMax,
            FIRMin,
            FIRMax,
            EdgeDetect,
            RGB_Vertical,
            Gray,
            Gray_Vertical,
            HorizontalGradient,
        }

        /// <summary>
        /// True when the working bitmap was allocated by Apply (pool or new) rather than being
        /// SrcBitmap itself; SourceChanged returns only owned bitmaps to the pool.
        /// </summary>
        private bool _ownsGammaCorrectedSrcBitmap;
        /// <summary>
        /// Working input for every mode, built once by Apply and kept until SourceChanged clears
        /// it.
        /// </summary>
        private PlanarBitmap _gammaCorrectedSrcBitmap;
        /// <summary>
        /// Grayscale version of the working input, built on demand for edge detection and for the
        /// Gray modes.
        /// </summary>
        private BitmapPlane _grayPlane;
        /// <summary>
        /// Per-pixel minimum over all colour planes, optionally smoothed, or a copy of the gray
        /// plane in the Gray modes; the max field below is its counterpart.
        /// </summary>
        private BitmapPlane _minComponentPlane;
        private BitmapPlane _maxComponentPlane;
        /// <summary>
        /// Local lower bound for the stretch after filtering the min component plane; _maxPlane is
        /// the upper bound, and both are shared by every colour plane.
        /// </summary>
        private BitmapPlane _minPlane;
        private BitmapPlane _maxPlane;
        /// <summary>
        /// Inverted, clamped edge strength passed to the IIR min/max filters; null when
        /// EdgeDetection is 0.
        /// </summary>
        private BitmapPlane _edgePlane;
        /// <summary>
        /// Set by setters whose values are baked into the min and max planes, so Apply recomputes
        /// them; cleared once recomputed.
        /// </summary>
        private bool _updateMinMax;

        /// <summary>
        /// May be null: Apply then uses a temporary pool for the call, and setters simply drop
        /// cached planes instead of returning them.
        /// </summary>
        public BitmapPlanePool Pool;
        /// <summary>
        /// Receives 10 after the edge plane, 50 after a min/max recompute and 100 at the end of
        /// Apply; the first two occur only in the modes that do those steps.
        /// </summary>
        public Action<float> ProgressCallback;

        private void UpdateProgress(float progress)
        {
            ProgressCallback?.Invoke(progress);
        }

        private float _outlierReductionFilterSize;
        /// <summary>
        /// The component planes are smoothed with this size, so a change discards them as well as
        /// flagging a min/max recompute.
        /// </summary>
        public float OutlierReductionFilterSize
        {
            get { return _outlierReductionFilterSize; }
            set
            {
                if (value != _outlierReductionFilterSize)
                {
                    _outlierReductionFilterSize = value;
                    _updateMinMax = true;
                    if (Pool == null)
                    {
                        _minComponentPlane = null;
                        _maxComponentPlane = null;
                    }
                    else
                    {
                        Pool.Put(ref _minComponentPlane);
                        Pool.Put(ref _maxComponentPlane);
                    }
                }
            }
        }

        private float _localMinFilterSize = 100.0f;
        /// <summary>
        /// Reads the mean of the min and max sizes (80 and 120 read as 100) and writes both; the
        /// gradient modes use it as the band size.
        /// </summary>
        public float LocalMinMaxFilterSize
        {
            get { return (_localMinFilterSize + _localMaxFilterSize) / 2; }
            set
            {
                // Updates when either size differs, so setting 100 while the sizes are 100 and 120
                // still makes both 100.
                if (value != _localMinFilterSize || value != _localMaxFilterSize)
                {
                    _localMinFilterSize = value;
                    _localMaxFilterSize = value;
                    _updateMinMax = true;
                }
            }
        }

        private float _localMaxFilterSize = 100.0f;
        public float LocalMinFilterSize
        {
            get { return _localMinFilterSize; }
            set
            {
                if (value != _localMinFilterSize)
                {
                    _localMinFilterSize = value;
                    _updateMinMax = true;
                }
            }
        }

        public float LocalMaxFilterSize
        {
            get { return _localMaxFilterSize; }
            set
            {
                if (value != _localMaxFilterSize)
                {
                    _localMaxFilterSize = value;
                    _updateMinMax = true;
                }
            }
        }

        private float _maxContrast = 1.0f;
        /// <summary>
        /// Only flags a recompute, because EnsureMinimumDifference alters the min and max planes in
        /// place and runs only right after they are rebuilt.
        /// </summary>
        public float MaxContrast
        {
            get { return _maxContrast; }
            set
            {
                if (value != _maxContrast)
                {
                    _maxContrast = value;
                    _updateMinMax = true;
                }
            }
        }

        private float _edgeDetection;
        /// <summary>
        /// The edge plane is built with this value as filter scale, so a change discards it and
        /// flags the min/max planes that were filtered with it.
        /// </summary>
        public float EdgeDetection
        {
            get { return _edgeDetection; }
            set
            {
                if (value != _edgeDetection)
                {
                    _edgeDetection = value;
                    _updateMinMax = true;
                    if (Pool == null) _edgePlane = null;
                    else Pool.Put(ref _edgePlane);
                }
            }
        }

        private IncreaseLocalContrastOperation.OperationType _operation;
        public IncreaseLocalContrastOperation.OperationType Operation
        {
            get { return _operation; }
            set
            {
                if (value != _operation)
                {
                    // The gray modes take their component planes from the gray plane, the others
                    // from the colour planes, so they are rebuilt.
                    if (IsGray(value) != IsGray(_operation))
                    {
                        if (Pool == null) _minComponentPlane = _maxComponentPlane = null;
                        else
                        {
                            Pool.Put(ref _minComponentPlane);
                            Pool.Put(ref _maxComponentPlane);
                        }
                    }
                    _operation = value;
                    _updateMinMax = true;
                }
            }
        }

        /// <summary>
        /// NaN means no gamma conversion; Apply converts only when Gamma is a number different from
        /// the source's gamma.
        /// </summary>
        private float _gamma = float.NaN;
        public float Gamma
        {
            get { return _gamma; }
            set
            {
                if (value != _gamma)
                {
                    _gamma = value;
                    // Every cached plane derives from the gamma-corrected input, so all of them
                    // are dropped.
                    SourceChanged();
                }
            }
        }

        /// <summary>
        /// Drops every cached bitmap and plane, returning them to the pool when there is one.
        /// </summary>
        public override void SourceChanged()
        {
            base.SourceChanged();
            if (Pool == null)
            {
                _gammaCorrectedSrcBitmap = null;
                _grayPlane = null;
                _minComponentPlane = null;
                _maxComponentPlane = null;
                _minPlane = null;
                _maxPlane = null;
                _edgePlane = null;
            }
            else
            {
                // A SrcBitmap used directly is only dereferenced, never put into the pool.
                if (_ownsGammaCorrectedSrcBitmap) Pool.Put(ref _gammaCorrectedSrcBitmap);
                else _gammaCorrectedSrcBitmap = null;
                Pool.Put(ref _grayPlane);
                Pool.Put(ref _minComponentPlane);
                Pool.Put(ref _maxComponentPlane);
                Pool.Put(ref _minPlane);
                Pool.Put(ref _maxPlane);
                Pool.Put(ref _edgePlane);
            }
        }

        /// <summary>
        /// Widens each pixel's min..max range to at least 1 - MaxContrast, which caps the stretch
        /// factor at 1 / (1 - MaxContrast), e.g. 2.5 for MaxContrast 0.6.
        /// </summary>
        private unsafe void EnsureMinimumDifference()
        {
            float requiredDiff = 1 - MaxContrast;
            int width = _minPlane.Width;
            Parallel.For(0, _minPlane.Height, (y) =>
            {
                fixed (float* minPtr = &_minPlane.Elements[y, 0])
                fixed (float* maxPtr = &_maxPlane.Elements[y, 0])
                {
                    for (int x = 0; x < width; x++)
                    {
                        float diff = maxPtr[x] - minPtr[x];
                        if (diff < requiredDiff)
                        {
                            // The missing width is split by headroom: min drops by (req - diff) *
                            // min / (1 - diff) and max rises by (req - diff) * (1 - max) / (1 -
                            // diff), so values in 0..1 stay there. Example: req 0.4, min 0.5, max
                            // 0.6 gives 0.3333 and 0.7333.
                            float newmin = minPtr[x] + (requiredDiff - diff) * minPtr[x] / (diff - 1);
                            minPtr[x] = newmin;
                            maxPtr[x] = newmin + requiredDiff;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Maps each pixel linearly so the local min becomes 0 and the local max 1; srcPlane,
        /// dstPlane and the min and max planes must all have the same size, and pixels outside the
        /// local range land outside 0..1.
        /// </summary>
        protected unsafe void LocalHistogramStretch(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            Parallel.For(0, srcPlane.Height, (y) =>
            {
                fixed (float* minPtr = &_minPlane.Elements[y, 0])
                fixed (float* maxPtr = &_maxPlane.Elements[y, 0])
                fixed (float* srcPtr = &srcPlane.Elements[y, 0])
                fixed (float* dstPtr = &dstPlane.Elements[y, 0])
                {
                    int width = srcPlane.Width;
                    for (int x = 0; x < width; x++)
                    {
                        float diff = maxPtr[x] - minPtr[x];
                        // Example: min 0.2, max 0.6, source 0.4 gives 0.5; a range of 1e-6 or less
                        // would blow up the division, so the source value is copied.
                        if (diff > 1e-6f) dstPtr[x] = (srcPtr[x] - minPtr[x]) / diff;
                        else dstPtr[x] = srcPtr[x];
                    }
                }
            });
        }

        /// <summary>
        /// Gaussian weights over 2 * round(filterSize) + 1 taps, peaking at 1 in the middle.
        /// Example: size 4 gives 9 taps with r = 4, weights 1 at the centre, exp(-1) = 0.368 two
        /// taps out and exp(-4) = 0.018 at the ends.
        /// </summary>
        protected static float[] CreateGaussFilterLine(float filterSize)
        {
            var size = IntMath.Round(filterSize) * 2 + 1;
            var result = new float[size];
            int center = result.Length / 2;
            float r = RealMath.Sqr(filterSize * 0.5f);
            for (int x = 0; x < result.Length; x++)
            {
                result[x] = (float)Math.Exp(-RealMath.Sqr(x - center) / r);
            }
            return result;
        }

        /// <summary>
        /// Semicircle weights over 2 * round(filterSize / 2) + 1 taps, 1 at the centre and 0 at
        /// both ends. Example: size 8 gives 9 taps, centre 4, weight sqrt(16 - 4) / 4 = 0.866 two
        /// taps from the centre.
        /// </summary>
        protected static float[] CreateCircleFilterLine(float filterSize)
        {
            var size = IntMath.Round(filterSize / 2) * 2 + 1;
            var result = new float[size];
            int center = result.Length / 2;
            for (int x = 0; x < result.Length; x++)
            {
                result[x] = (float)(Math.Sqrt(RealMath.Sqr(center) - RealMath.Sqr(center - x)) / center);
            }
            return result;
        }

        /// <summary>
        /// Builds the min component plane only when it is missing, so it is reused across Apply
        /// calls until a setter or SourceChanged drops it; in Gray modes _grayPlane must already
        /// exist.
        /// </summary>
        private void PrepareMinComponentPlane()
        {
            // Gray modes copy the gray plane without outlier smoothing.
            if (_minComponentPlane == null && IsGray(Operation))
                _minComponentPlane = Pool.Clone(_grayPlane);
            else if (_minComponentPlane == null)
            {
                _minComponentPlane = Pool.Clone(_gammaCorrectedSrcBitmap.Planes[0]);
                for (int i = 1; i < _gammaCorrectedSrcBitmap.PlaneCount; i++)
                {
                    _minComponentPlane.Min(_gammaCorrectedSrcBitmap.Planes[i]);
                }

                // Smoothing damps single dark pixels that would otherwise pull the local minimum
                // down.
                if (OutlierReductionFilterSize > 0) _minComponentPlane.IIRSmooth(OutlierReductionFilterSize);
            }
        }

        private void PrepareMaxComponentPlane()
        {
            if (_maxComponentPlane == null && IsGray(Operation))
                _maxComponentPlane = Pool.Clone(_grayPlane);
            else if (_maxComponentPlane == null)
            {
                _maxComponentPlane = Pool.Clone(_gammaCorrectedSrcBitmap.Planes[0]);
                for (int i = 1; i < _gammaCorrectedSrcBitmap.PlaneCount; i++)
                {
                    _maxComponentPlane.Max(_gammaCorrectedSrcBitmap.Planes[i]);
                }

                if (OutlierReductionFilterSize > 0) _maxComponentPlane.IIRSmooth(OutlierReductionFilterSize);
            }
        }

        /// <summary>
        /// Runs the min and max filters on two tasks while this thread allocates the destination,
        /// then waits for both; each task copies its component plane into the cached min or max
        /// plane and filters it in place with the edge plane.
        /// </summary>
        private void UpdateMinMaxIIR()
        {
            var minTask = Task<BitmapPlane>.Factory.StartNew(() =>
            {
                PrepareMinComponentPlane();
                if (_minPlane == null) _minPlane = Pool.Clone(_minComponentPlane);
                else _minPlane.Assign(_minComponentPlane, Pool);
                // The IIR filter is given half the configured size, so a size of 100 is passed as
                // 50.
                IIRMinMaxOperation.MinFilter(_minPlane, _edgePlane, LocalMinFilterSize / 2);
                return _minPlane;
            });
            var maxTask = Task<BitmapPlane>.Factory.StartNew(() =>
            {
                PrepareMaxComponentPlane();
                if (_maxPlane == null) _maxPlane = Pool.Clone(_maxComponentPlane);
                else _maxPlane.Assign(_maxComponentPlane, Pool);
                IIRMinMaxOperation.MaxFilter(_maxPlane, _edgePlane, LocalMaxFilterSize / 2);
                return _maxPlane;
            });
            // Allocating here overlaps with the two tasks, so DstBitmap is sized to the working
            // input before the stretch writes into it.
            DstBitmap.New(_gammaCorrectedSrcBitmap.Width, _gammaCorrectedSrcBitmap.Height, _gammaCorrectedSrcBitmap.PlaneCount,
                _gammaCorrectedSrcBitmap.Gamma, Pool);
            _minPlane = minTask.Result;
            _maxPlane = maxTask.Result;
        }

        /// <summary>
        /// Same task layout as the IIR version, but the FIR filters read the component plane and
        /// write a separate plane, weighting neighbours with a Gaussian line of the full filter
        /// size.
        /// </summary>
        private void UpdateMinMaxFIR()
        {
            var minTask = Task<BitmapPlane>.Factory.StartNew(() =>
            {
                PrepareMinComponentPlane();
                if (_minPlane == null) _minPlane = Pool.Get(_minComponentPlane);
                FIRMinMaxOperation.MinFilter(_minComponentPlane, _minPlane, CreateGaussFilterLine(LocalMinFilterSize));
                return _minPlane;
            });
            var maxTask = Task<BitmapPlane>.Factory.StartNew(() =>
            {
                PrepareMaxComponentPlane();
                if (_maxPlane == null) _maxPlane = Pool.Get(_maxComponentPlane);
                FIRMinMaxOperation.MaxFilter(_maxComponentPlane, _maxPlane, CreateGaussFilterLine(LocalMaxFilterSize));
                return _maxPlane;
            });
            DstBitmap.New(_gammaCorrectedSrcBitmap.Width, _gammaCorrectedSrcBitmap.Height, _gammaCorrectedSrcBitmap.PlaneCount,
                _gammaCorrectedSrcBitmap.Gamma, Pool);
            _minPlane = minTask.Result;
            _maxPlane = maxTask.Result;
        }

        /// <summary>
        /// Replaces local filtering with a linear ramp between the darkest and brightest values of
        /// two opposite edge bands: top and bottom rows, or left and right columns for
        /// HorizontalGradient.
        /// </summary>
        private void UpdateMinMaxAutoGradient()
        {
            // Band size is the mean filter size clamped to the image: a mean of 100 on an image 60
            // rows high makes the band the whole height.
            int roiHeight = IntMath.EnsureRange(IntMath.Round(LocalMinMaxFilterSize), 1, _gammaCorrectedSrcBitmap.Height);
            // The horizontal gradient samples bands at the left and right edge instead.
            bool horizontal = Operation == OperationType.HorizontalGradient;
            int roiWidth = IntMath.EnsureRange(IntMath.Round(LocalMinMaxFilterSize), 1, _gammaCorrectedSrcBitmap.Width);
            var minTask = Task<BitmapPlane>.Factory.StartNew(() =>
            {
                PrepareMinComponentPlane();
                // The rectangle arguments read as left, top, right, bottom, as the bottom band
                // spanning from Height - roiHeight to Height shows.
                var topMin = _minComponentPlane.Min(ROI.Rectangle(0, 0, _minComponentPlane.Width, roiHeight));
                var botMin = _minComponentPlane.Min(ROI.Rectangle(0, _minComponentPlane.Height - roiHeight, _minComponentPlane.Width, _minComponentPlane.Height));
                if (_minPlane == null) _minPlane = Pool.Get(_minComponentPlane.Width, _minComponentPlane.Height);
                if (horizontal)
                    CreateHorizontalGradient(_minPlane, _minComponentPlane.Min(ROI.Rectangle(0, 0, roiWidth, _minComponentPlane.Height)),
                        _minComponentPlane.Min(ROI.Rectangle(_minComponentPlane.Width - roiWidth, 0, _minComponentPlane.Width, _minComponentPlane.Height)));
                else
                    CreateVerticalGradient(_minPlane, topMin, botMin);
                return _minPlane;
            });
            var maxTask = Task<BitmapPlane>.Factory.StartNew(() =>
            {
                PrepareMaxComponentPlane();
                var topMax = _maxComponentPlane.Max(ROI.Rectangle(0, 0, _maxComponentPlane.Width, roiHeight));
                var botMax = _maxComponentPlane.Max(ROI.Rectangle(0, _maxComponentPlane.Height - roiHeight, _maxComponentPlane.Width, _maxComponentPlane.Height));
                if (_maxPlane == null) _maxPlane = Pool.Get(_maxComponentPlane.Width, _maxComponentPlane.Height);
                if (horizontal)
                    CreateHorizontalGradient(_maxPlane, _maxComponentPlane.Max(ROI.Rectangle(0, 0, roiWidth, _maxComponentPlane.Height)),
                        _maxComponentPlane.Max(ROI.Rectangle(_maxComponentPlane.Width - roiWidth, 0, _maxComponentPlane.Width, _maxComponentPlane.Height)));
                else
                    CreateVerticalGradient(_maxPlane, topMax, botMax);
                return _maxPlane;
            });
            DstBitmap.New(_gammaCorrectedSrcBitmap.Width, _gammaCorrectedSrcBitmap.Height, _gammaCorrectedSrcBitmap.PlaneCount,
                _gammaCorrectedSrcBitmap.Gamma, Pool);
            _minPlane = minTask.Result;
            _maxPlane = maxTask.Result;
        }

        /// <summary>
        /// Builds the edge plane once per source and EdgeDetection value; it reuses or creates the
        /// gray plane.
        /// </summary>
        private void UpdateEdgePlane()
        {
            if (EdgeDetection > 0 && _edgePlane == null)
            {
                if (_grayPlane == null) _grayPlane = _gammaCorrectedSrcBitmap.ToGrayscalePlane(false, null);

                var edgeDetectFilter = new EdgeDetectFilter();
                edgeDetectFilter.FilterSize = 0.1f;
                edgeDetectFilter.Scale = EdgeDetection;
                _edgePlane = Pool.Get(_grayPlane);
                edgeDetectFilter.Apply(_grayPlane, _edgePlane);
                // After inversion and clamping, strong edges tend toward 0.001 and flat areas
                // toward 1; the floor keeps every value above zero.
                _edgePlane.SubtractFrom(1);
                _edgePlane.EnsureRange(0.001f, 1.0f);
            }
        }

        /// <summary>
        /// Decides the working input, optionally builds the edge plane, then either stretches via
        /// cached or recomputed min/max planes or hands the intermediate modes to the base Apply;
        /// the result is tagged with the working input's gamma.
        /// </summary>
        public override void Apply()
        {
            // A temporary pool is created for this call only and set back to null at the end.
            bool resetPool = (Pool == null);
            if (resetPool) Pool = new BitmapPlanePool();
            // Cached planes are withdrawn from the pool's candidates before use and offered again
            // with PutCandidate after, each with a callback that puts the field back into the
            // pool.
            Pool.RemoveCandidate(_grayPlane);
            Pool.RemoveCandidate(_edgePlane);
            // Built once and kept until SourceChanged or a Gamma change clears it.
            if (_gammaCorrectedSrcBitmap == null)
            {
                if (!float.IsNaN(Gamma) && GetSource().Gamma != Gamma)
                {
                    var setGammaOperation = new SetGammaOperation();
                    setGammaOperation.SrcBitmap = GetSource();
                    _gammaCorrectedSrcBitmap = Pool.Get(setGammaOperation.SrcBitmap);
                    setGammaOperation.DstBitmap = _gammaCorrectedSrcBitmap;
                    setGammaOperation.NewGamma = Gamma;
                    setGammaOperation.Apply();
                    _ownsGammaCorrectedSrcBitmap = true;
                }
                else if (SrcBitmap == null)
                {
                    // With no SrcBitmap the operation runs in place: a new bitmap takes over
                    // DstBitmap's content and serves as input, and is owned so it can go back to
                    // the pool.
                    _gammaCorrectedSrcBitmap = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                    _gammaCorrectedSrcBitmap.TakeOver(DstBitmap);
                    _ownsGammaCorrectedSrcBitmap = true;
                }
                else
                {
                    _gammaCorrectedSrcBitmap = SrcBitmap;
                    _ownsGammaCorrectedSrcBitmap = false;
                }
            }

            // These modes pass the edge plane to the IIR filters or output it; Gray uses the IIR
            // path.
            if (Operation == OperationType.IIRIncreaseLocalContrast ||
                Operation == OperationType.IIRMax ||
                Operation == OperationType.IIRMin ||
                Operation == OperationType.EdgeDetect ||
                Operation == OperationType.Gray)
            {
                UpdateEdgePlane();
                UpdateProgress(10.0f);
            }
            else
            {
                // The other modes never read the edge plane, so it is released.
                Pool.Put(ref _edgePlane);
            }

            if (Operation == OperationType.IIRIncreaseLocalContrast ||
                Operation == OperationType.FIRIncreaseLocalContrast ||
                Operation == OperationType.AutoVerticalGradient ||
                Operation == OperationType.HorizontalGradient ||
                Operation == OperationType.RGB_Vertical ||
                IsGray(Operation))
            {
                // Gray modes build their component planes from the gray plane, which the edge step
                // may already have made.
                if (IsGray(Operation) && _grayPlane == null) _grayPlane = _gammaCorrectedSrcBitmap.ToGrayscalePlane(false, null);
                Pool.RemoveCandidate(_minPlane);
                Pool.RemoveCandidate(_maxPlane);
                Pool.RemoveCandidate(_minComponentPlane);
                Pool.RemoveCandidate(_maxComponentPlane);
                // Missing planes force a recompute even without a setter change, e.g. on the first
                // call or after SourceChanged.
                if (_updateMinMax || _minPlane == null || _maxPlane == null)
                {
                    _updateMinMax = false;
                    switch (Operation)
                    {
                        case OperationType.IIRIncreaseLocalContrast:
                        case OperationType.Gray: UpdateMinMaxIIR(); break;
                        case OperationType.FIRIncreaseLocalContrast: UpdateMinMaxFIR(); break;
                        case OperationType.AutoVerticalGradient:
                        case OperationType.HorizontalGradient: UpdateMinMaxAutoGradient(); break;
                        case OperationType.RGB_Vertical:
                        case OperationType.Gray_Vertical: UpdateMinMaxVertical(); break;
                    }
                    Pool.PutCandidate(_minComponentPlane, () => Pool.Put(ref _minComponentPlane));
                    Pool.PutCandidate(_maxComponentPlane, () => Pool.Put(ref _maxComponentPlane));

                    // Runs only on freshly computed planes, since the adjustment is applied in
                    // place.
                    if (MaxContrast < 1)
                    {
                        EnsureMinimumDifference();
                    }

                    UpdateProgress(50.0f);
                }
                else
                {
                    DstBitmap.New(_gammaCorrectedSrcBitmap.Width, _gammaCorrectedSrcBitmap.Height, _gammaCorrectedSrcBitmap.PlaneCount,
                        _gammaCorrectedSrcBitmap.Gamma, Pool);
                }
                // Planes are independent here: each reads only its own source plane plus the
                // shared, read-only min and max planes.
                Parallel.For(0, _gammaCorrectedSrcBitmap.PlaneCount, (i) =>
                {
                    LocalHistogramStretch(_gammaCorrectedSrcBitmap.Planes[i], DstBitmap.Planes[i]);
                    ToneAdjust(DstBitmap.Planes[i]);
                });

                // Offered back only after the stretch, because LocalHistogramStretch reads them.
                Pool.PutCandidate(_minPlane, () => Pool.Put(ref _minPlane));
                Pool.PutCandidate(_maxPlane, () => Pool.Put(ref _maxPlane));
            }
            else
            {
                // The base Apply sizes the result from SrcBitmap, which is empty or null when the
                // destination content was taken over above.
                var srcBitmap = SrcBitmap;
                SrcBitmap = _gammaCorrectedSrcBitmap;
                base.Apply();
                SrcBitmap = srcBitmap;
            }

            // Null checks matter here because many modes never create these planes.
            if (_grayPlane != null) Pool.PutCandidate(_grayPlane, () => Pool.Put(ref _grayPlane));
            if (_edgePlane != null) Pool.PutCandidate(_edgePlane, () => Pool.Put(ref _edgePlane));

            // After a gamma conversion the output carries the new gamma, not the source's.
            DstBitmap.Gamma = _gammaCorrectedSrcBitmap.Gamma;
            if (resetPool) Pool = null;
            UpdateProgress(100.0f);
        }

        /// <summary>
        /// Only the five non-stretch modes come here, each with its own case; the given srcPlane is
        /// replaced with the same index from the gamma-corrected input.
        /// </summary>
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane, int planeIndex)
        {
            srcPlane = _gammaCorrectedSrcBitmap[planeIndex];
            switch (Operation)
            {
                // The IIR filters work in place, so the source is copied into the destination
                // first; here the full configured size is passed, and the edge plane is null when
                // EdgeDetection is 0.
                case OperationType.IIRMin: dstPlane.Assign(srcPlane, Pool); IIRMinMaxOperation.MinFilter(dstPlane, _edgePlane, LocalMinFilterSize); break;
                case OperationType.IIRMax: dstPlane.Assign(srcPlane, Pool); IIRMinMaxOperation.MaxFilter(dstPlane, _edgePlane, LocalMaxFilterSize); break;
                case OperationType.FIRMin: FIRMinMaxOperation.MinFilter(srcPlane, dstPlane, CreateGaussFilterLine(LocalMinFilterSize)); break;
                case OperationType.FIRMax: FIRMinMaxOperation.MaxFilter(srcPlane, dstPlane, CreateGaussFilterLine(LocalMaxFilterSize)); break;
                case OperationType.EdgeDetect:
                    // Without edge detection, 1 is written, the inverted value for no edge.
                    if (_edgePlane == null) dstPlane.Fill(1);
                    else dstPlane.Assign(_edgePlane, Pool);
                    break;
            }
        }

        /// <summary>
        /// Contrast added to the stretched image, as ContrastOperation.Contrast (0 is none).
        /// </summary>
        public float ExtraContrast { get; set; }
        /// <summary>
        /// Darkens the highlights of the stretched image: v above 0.5 becomes
        /// 1 - (2(1 - v))^(1 - GammaCorrectHighlight) / 2. 0 is none.
        /// </summary>
        public float GammaCorrectHighlight { get; set; }
        /// <summary>
        /// Brightens the shadows of the stretched image: v below 0.5 becomes
        /// (2v)^(1 - GammaCorrectShadow) / 2. 0 is none.
        /// </summary>
        public float GammaCorrectShadow { get; set; }

        /// <summary>
        /// Both Gray modes share the gray-plane source for their component planes.
        /// </summary>
        private static bool IsGray(OperationType operation)
        {
            return operation == OperationType.Gray || operation == OperationType.Gray_Vertical;
        }

        /// <summary>
        /// Shadow and highlight gamma correction, then extra contrast. 0, 0.5 and 1 stay where they
        /// are, and values outside 0..1 are not changed by the gamma correction.
        /// </summary>
        private void ToneAdjust(BitmapPlane plane)
        {
            // The gamma pass is skipped when both corrections are 0; ApplyContrast still runs.
            if (GammaCorrectShadow != 0 || GammaCorrectHighlight != 0)
            {
                float shadowGamma = 1 - GammaCorrectShadow, highlightGamma = 1 - GammaCorrectHighlight;
                plane.ProcessElementWise((x, y) =>
                {
                    float v = plane[x, y];
                    // Example with GammaCorrectShadow 0.5: v = 0.125 becomes 0.25^0.5 * 0.5 =
                    // 0.25; with GammaCorrectHighlight 0.5, v = 0.875 becomes 1 - 0.25^0.5 * 0.5 =
                    // 0.75.
                    if (v > 0 && v <= 0.5f) return RealMath.Pow(v * 2, shadowGamma) * 0.5f;
                    if (v > 0.5f && v < 1) return 1 - RealMath.Pow((1 - v) * 2, highlightGamma) * 0.5f;
                    return v;
                });
            }
            // Runs after the gamma pass, so the extra contrast acts on the corrected values.
            ContrastOperation.ApplyContrast(plane, ExtraContrast);
        }

        /// <summary>
        /// Min and max that vary only vertically: each row gets the extreme of the rows up to half
        /// the filter size above and below it, over the whole width.
        /// </summary>
        private void UpdateMinMaxVertical()
        {
            var minTask = Task<BitmapPlane>.Factory.StartNew(() =>
            {
                PrepareMinComponentPlane();
                if (_minPlane == null) _minPlane = Pool.Get(_minComponentPlane);
                VerticalExtremeFilter(_minComponentPlane, _minPlane, LocalMinFilterSize, Math.Min);
                return _minPlane;
            });
            var maxTask = Task<BitmapPlane>.Factory.StartNew(() =>
            {
                PrepareMaxComponentPlane();
                if (_maxPlane == null) _maxPlane = Pool.Get(_maxComponentPlane);
                VerticalExtremeFilter(_maxComponentPlane, _maxPlane, LocalMaxFilterSize, Math.Max);
                return _maxPlane;
            });
            DstBitmap.New(_gammaCorrectedSrcBitmap.Width, _gammaCorrectedSrcBitmap.Height, _gammaCorrectedSrcBitmap.PlaneCount,
                _gammaCorrectedSrcBitmap.Gamma, Pool);
            _minPlane = minTask.Result;
            _maxPlane = maxTask.Result;
        }

        /// <summary>
        /// First reduces each row to a single value over its full width, then gives every pixel of
        /// a row the extreme of those values within radius rows above and below, clipped at the
        /// image edges; the indexer takes x first, whereas Elements is indexed row first.
        /// </summary>
        private static void VerticalExtremeFilter(BitmapPlane srcPlane, BitmapPlane dstPlane, float filterSize, Func<float, float, float> extreme)
        {
            var rows = new float[srcPlane.Height];
            Parallel.For(0, srcPlane.Height, (y) =>
            {
                float value = srcPlane[0, y];
                for (int x = 1; x < srcPlane.Width; x++) value = extreme(value, srcPlane[x, y]);
                rows[y] = value;
            });
            // Example: filter size 100 gives radius 50, a window of up to 101 rows; with row
            // minima 0.3, 0.1, 0.5 and radius 1, row 0 gets 0.1.
            int radius = IntMath.Round(filterSize / 2);
            Parallel.For(0, srcPlane.Height, (y) =>
            {
                float value = rows[y];
                // The loop also revisits row y itself, which does not change the extreme.
                for (int i = Math.Max(0, y - radius); i <= Math.Min(rows.Length - 1, y + radius); i++) value = extreme(value, rows[i]);
                for (int x = 0; x < dstPlane.Width; x++) dstPlane[x, y] = value;
            });
        }

        /// <summary>
        /// Fills the plane with a linear ramp from top (first row) to bottom (last row).
        /// </summary>
        private void CreateVerticalGradient(BitmapPlane plane, float top, float bottom)
        {
            // Example: 5 rows from 0.1 to 0.3 give a step of 0.05 and rows 0.1, 0.15, 0.2, 0.25,
            // 0.3; a single row gets a step of 0 instead of dividing by zero.
            float step = plane.Height > 1 ? (bottom - top) / (plane.Height - 1) : 0;
            plane.ProcessElementWise((x, y) => top + y * step);
        }

        /// <summary>
        /// Fills the plane with a linear ramp from left (first column) to right (last column).
        /// </summary>
        private void CreateHorizontalGradient(BitmapPlane plane, float left, float right)
        {
            // Same ramp across columns; a single column keeps the left value.
            float step = plane.Width > 1 ? (right - left) / (plane.Width - 1) : 0;
            plane.ProcessElementWise((x, y) => left + x * step);
        }
    }
}
