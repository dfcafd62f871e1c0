using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using IxriVia.Win32;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    public partial class AdaptiveGaussFilterOperation : BitmapOperation
    {
        private int _windowSize = 5;
        public BitmapPlanePool Pool;
        public Action<float> ProgressCallback;
        public float LuminanceSmoothStrength = 10;
        public float ChrominanceSmoothStrength = 10;
        private BitmapPlane _localStdDevX;
        private BitmapPlane _localStdDevY;
        private bool _updateLocalStdDev;
        private int _totalLines;
        private volatile int _progressLines;
        public int WindowSize
        {
            get { return _windowSize; }
            set
            {
                if (value != _windowSize)
                {
                    _updateLocalStdDev = true;
                    // OR-ing with 1 forces an odd size, so the window has a centre pixel: 4
                    // becomes 5, and 5 stays 5. The check above compares the requested value, so
                    // setting 4 while the size is 5 still marks the deviations stale.
                    _windowSize = value | 1;
                }
            }
        }
        public string ExternalOpError { get; private set; }

        [DllImport("ImageProcessingAmp", EntryPoint = "AdaptiveGaussFilterCore")]
        private static extern unsafe IntPtr AdaptiveGaussFilterCore(float* src, float* dst, float* localStdDevX,
            float* localStdDevY, int width, int height, int windowSize, float smoothStrength);

        [DllImport("ImageProcessingAmp", EntryPoint = "ComputeLocalStdDevX")]
        private static extern unsafe IntPtr ComputeLocalStdDevX(float* src, float* localStdDevX, float* kernel,
            int width, int height, int windowSize);

        /// <summary>
        /// Reuses the row-wise routine on the transposed plane, so columns are processed as rows.
        /// The temporary planes have width and height swapped and go back to the pool.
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

        public override void SourceChanged()
        {
            base.SourceChanged();
            // The cached deviation planes belong to the old source. They are returned to the pool
            // and recomputed on the next Apply.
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

            // SrcBitmap may be swapped for a YCbCr copy below. The finally block restores it.
            PlanarBitmap srcBitmap = GetSource(),
                         oldSrcBitmap = SrcBitmap;
            ColorSpaceConversionOperation convertToYUVOperation = null;
            BitmapPlane grayPlane;
            // Without a caller-supplied pool, a temporary one is used for this call only and
            // dropped afterwards.
            bool trulyNewPool = Pool == null;
            if (trulyNewPool)
            {
                Pool = new BitmapPlanePool();
            }
            try
            {
                // Converts to YCbCr only for three-plane images whose luminance and chrominance
                // strengths differ. The inverse transform is applied after filtering.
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
                // Takes back the deviation planes offered to the pool at the end of the previous
                // run before using them again.
                Pool.RemoveCandidate(_localStdDevX);
                Pool.RemoveCandidate(_localStdDevY);
                if (_localStdDevY == null || _updateLocalStdDev)
                {
                    // Stays set until base.Apply finishes, so a failed run recomputes the
                    // deviations next time.
                    _updateLocalStdDev = true;
                    if (srcBitmap.PlaneCount == 1 || convertToYUVOperation != null)
                    {
                        // After YCbCr conversion, plane 0 holds luminance, so it serves as the
                        // gray plane.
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
                    // The X and Y deviations write separate planes and run in parallel. The X pass
                    // borrows the destination's first plane when it differs from the source, and a
                    // pool plane otherwise.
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

                // Progress counts every line of every plane: a 1000-line three-plane image gives
                // 3000.
                _totalLines = srcBitmap.Height*srcBitmap.PlaneCount;
                _progressLines = 0;

                base.Apply();
                _updateLocalStdDev = false;

                if (convertToYUVOperation != null)
                {
                    convertToYUVOperation.Trans = convertToYUVOperation.Trans.Invert();
                    convertToYUVOperation.SrcBitmap = null;
                    convertToYUVOperation.DstBitmap = DstBitmap;
                    convertToYUVOperation.Apply();
                }
                // The deviation planes stay cached but are offered to the pool, with SourceChanged
                // as the callback.
                Pool.PutCandidate(_localStdDevX, SourceChanged);
                Pool.PutCandidate(_localStdDevY, SourceChanged);

                if (ProgressCallback != null)
                {
                    ProgressCallback(100);
                }
            }
            finally
            {
                SrcBitmap = oldSrcBitmap;
                if (trulyNewPool)
                {
                    Pool = null;
                }
            }
        }
        
        private struct TGaussLUTEntry
        {
            public float[] Filter;
        }

        private void ComputeLocalStdDevX(BitmapPlane srcPlane, BitmapPlane localStdDevX, BitmapPlane workPlane)
        {
            throw new System.NotImplementedException("stub");
        }
    }
}
