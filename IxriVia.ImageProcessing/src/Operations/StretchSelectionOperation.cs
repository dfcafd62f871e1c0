using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resizes in one direction only. Each line gains or loses pixels in proportion to the
    /// Selection weights along it.
    /// </summary>
    public class StretchSelectionOperation : AbstractResizeOperation
    {
        public BitmapPlane Selection;
        BitmapPlane _stretchPlane;
        bool _stretchPlaneFlipped;
        bool _smoothSelection = false;
        public bool SmoothSelection
        {
            get
            {
                return _smoothSelection;
            }
            set
            {
                if (value != _smoothSelection)
                {
                    _smoothSelection = value;
                    // The cached stretch plane depends on smoothing, so it is rebuilt on the next
                    // Apply.
                    _stretchPlane = null;
                }
            }
        }
        public Action<float> ProgressCallback;

        // stuff used in processing loop
        int _progressLine, _totalLines;
        float _prevProgressCallback;

        public override void SourceChanged()
        {
            base.SourceChanged();
            _stretchPlane = null;
        }
        public override void Apply()
        {
            var srcBitmap = GetSource();
            if (NewWidth == srcBitmap.Width && NewHeight == srcBitmap.Height)
            {
                if (DstBitmap != srcBitmap)
                {
                    DstBitmap.Assign(srcBitmap);
                }
                return;
            }
            if (NewWidth != srcBitmap.Width && NewHeight != srcBitmap.Height)
            {
                throw new Exception("Stretching is only supported in one direction at a time");
            }

            if (ProgressCallback == null)
                ProgressCallback = (p) => { };
            ProgressCallback(0);

            // is stretching is flipped?
            bool flipped = NewHeight != srcBitmap.Height;
            // The cache is also rebuilt when the source changes or the direction flips.
            if (flipped != _stretchPlaneFlipped)// orientation has changed since we last calculated stretch plane?
                _stretchPlane = null;               // new stretchplane will be calculated
            if (_stretchPlane == null)
            {
                // Vertical stretching is done on transposed planes, so the selection is transposed
                // to match.
                if (flipped)    // stretching top-to-bottom - transpose selection plane so that we work on x-stretched plane
                {
                    _stretchPlane = new BitmapPlane();
                    Selection.TransposeTo(_stretchPlane);
                    ProgressCallback(2);
                    if(SmoothSelection)
                        _stretchPlane.FIRFilter(TextureGenerator.CreateGaussTexture(Math.Max(1, NewHeight / 16), 1, NewHeight / 64.0f));
                }
                else if(SmoothSelection)   // stretching left-to-right - no need to transpose
                {
                    _stretchPlane = new BitmapPlane();
                    FIRFilterOperation.ApplyToPlane(Selection, _stretchPlane, TextureGenerator.CreateGaussTexture(Math.Max(1, NewWidth / 16), 1, NewWidth / 64.0f));
                }
                else
                    _stretchPlane = Selection;
                // In the unsmoothed horizontal case the cache is Selection itself, not a copy.
                _stretchPlaneFlipped = flipped;    // save orientiation in case it changes
            }

            // take care of the progress indicator
            _progressLine = 0;  // number of completed lines
            // Counts rows of every plane so that progress spans all of base.Apply.
            _totalLines = _stretchPlane.Height * srcBitmap.PlaneCount;     // total number of line loops
            _prevProgressCallback = 0;  // used to throttle callback
            ProgressCallback(5);    // set progress to 5% which should be about first phase

            // finally go do the actual resizing for each bitmap plane
            base.Apply();
            ProgressCallback(100);
        }
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            bool flip = NewHeight != srcPlane.Height;   // is stretching flipped?
            if (flip)   // transpose the image plane
            {
                BitmapPlane plane = new BitmapPlane();
                srcPlane.TransposeTo(plane);
                srcPlane = plane;
                dstPlane.New(NewHeight, NewWidth);   // transposed destination plane
            }
            else
                dstPlane.New(NewWidth, NewHeight);


            // Positive when shrinking, negative when enlarging. Going from 100 to 120 gives -19.5,
            // so a pixel holding 2% of the selection advances 1 - 0.39 = 0.61 source pixels per
            // output pixel.
            double reducePixels = srcPlane.Width - dstPlane.Width + 0.5; // plus one-half to move boundary to end rather than middle of pixel
            
            Parallel.For(0, dstPlane.Height, (y) =>
            {
                double selectionArea = 0, cPosTo, cPosFrom, texSum;
                // first we need to calculate the area about which to normalize

                for (int x = 0; x < _stretchPlane.Width; x++)
                    selectionArea += _stretchPlane[x, y];
                // Every row needs some selection to absorb the size change.
                if (selectionArea == 0)
                    throw new Exception(flip ? "Selection must go from left to right to stretch vertically" : "Selection must go from top to bottom to stretct horizontally");

                cPosTo = 1 - 0.01;  // start closer to 1 rather than 0 to get a fractionally better result
                cPosFrom = 0;
                
                texSum = 0;
                for (int x = 0; x < dstPlane.Width; x++)
                {
                    double texVal = 0, val = 0;
                    // diff is the source span averaged into this output pixel.
                    double diff = cPosTo - cPosFrom;
                    // we need to integrate over the full range from the last pixel to the next pixel
                    do  // we want to do at least one iteration
                    {
                        // Integrates source and selection over [cPosFrom, cPosTo), splitting the
                        // span at source pixel borders.
                        int x0 = Math.Min((int)cPosFrom, srcPlane.Width - 1);       // include boundary conditions on floor so 0..(width-1) -> 0..(width-1) 

                        // we're working with floor so we need the 1-frac rather than frac
                        double h = 1 - (cPosFrom - Math.Floor(cPosFrom));
                        double e = cPosTo - cPosFrom;
                        if (e <= h) // both ends in same source pixel
                        {
                            val += srcPlane[x0, y] * e;
                            texVal += _stretchPlane[x0, y] * e;
                            cPosFrom = cPosTo;
                        }
                        else
                        {
                            val += srcPlane[x0, y] * h;
                            texVal += _stretchPlane[x0, y] * h;
                            cPosFrom += h;
                        }
                    } while (cPosFrom < cPosTo);

                    // Unselected stretches advance exactly one source pixel per output pixel.
                    if (texVal == 0)    // don't stretch at all - just copy what we have
                    {
                        dstPlane[x, y] = srcPlane[Math.Min((int)cPosTo, srcPlane.Width - 1), y];
                        ++cPosTo;
                    }
                    else
                    {
                        dstPlane[x, y] = (float)(val / diff);

                        double distTo = 1 + reducePixels * texVal / selectionArea;
                        // Each output pixel advances at least 0.1 source pixels, so enlargement is
                        // at most tenfold locally and the position never moves backwards.
                        if (distTo < 0.1)
                            distTo = 0.1;
                        cPosTo += distTo;
                    }
                    texSum += texVal;
                }

                // update progress indicator (rows run on several threads, so the count goes up atomically)
                int progressLine = Interlocked.Increment(ref _progressLine);
                // Maps row progress into 5..99; a report is sent only after a gain of more than 1
                // point.
                float p = 5.0f + (progressLine * 94.0f / _totalLines);
                if (p > _prevProgressCallback + 1.0f)  // report max 100 times during operation - normalize evenly
                {
                    _prevProgressCallback = p;
                    ProgressCallback(p);
                }
            });
            // Planes stretched vertically were transposed, so the result is transposed back.
            if (flip)   // if we stretched top-to-bottom, transpose back
                dstPlane.Transpose();
        }
    }
}
