/*
 * Registers a set of bitmaps onto one fixed bitmap and records, per bitmap, a matrix that maps
 * fixed-frame pixel positions into that bitmap. Apply first finds an integer translation for every
 * bitmap with a coarse-to-fine pyramid search. When more than translation is allowed, it refines
 * that estimate with a Hooke-Jeeves search over a small parameter vector. The search runs on
 * filtered grayscale planes, often downsampled first, and its cost comes from native entry points
 * while they work and from the managed row-parallel compare functions otherwise. Finally it can
 * resample the bitmaps into the fixed frame and crop all of them to their common overlap.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using IxriVia.Mathematics.Optimization;

namespace IxriVia.ImageProcessing.Operations
{
    public partial class RegistrationOperation
    {

        #region Constants
        /// <summary>
        /// Translation parameters are stored divided by this, so a parameter of 1.0 means 500
        /// pixels. This keeps them close in size to the scale and rotation offsets. With the
        /// optimizer step deltaI of 0.001, one translation step is 0.5 pixel.
        /// </summary>
        private const float TranslationNormalization = 500f;
        /// <summary>
        /// Column stride of the managed compare loops; each row starts at margin + y % step, so a
        /// stride above 1 would stagger the sampled columns from row to row, while 1 samples every
        /// pixel.
        /// </summary>
        private const int ComparePixelStep = 1;
        #endregion Constants

        /// <summary>
        /// Native entry points of the compare library. Each takes the handle from the setup call
        /// and writes the cost into diff. Each returns a status that AMPNotSupported.ThrowIfFailed
        /// turns into an exception, which makes the cost functions fall back to the managed
        /// compares.
        /// </summary>
        [DllImport("ImageProcessingAmp", EntryPoint = "ComparePlaneSetup")]
        internal static extern unsafe IntPtr ComparePlaneSetup(float* image, int imageWidth, int imageHeight, float* fixedImage, int fixedImageWidth, int fixedImageHeight, ref IntPtr handle, ref int keepAlive);

        [DllImport("ImageProcessingAmp", EntryPoint = "ComparePlanePerspectiveTrans_Correlation")]
        private static extern IntPtr ComparePlanePerspectiveTrans_Correlation(IntPtr handle, ref Matrix3x3f transformation, int margin, out double diff);

        [DllImport("ImageProcessingAmp", EntryPoint = "ComparePlanePerspectiveTrans_AbsDiff")]
        private static extern IntPtr ComparePlanePerspectiveTrans_AbsDiff(IntPtr handle, ref Matrix3x3f transformation, int margin, float brightness, out double diff);

        [DllImport("ImageProcessingAmp", EntryPoint = "ComparePlaneAffineTrans_Correlation")]
        private static extern IntPtr ComparePlaneAffineTrans_Correlation(IntPtr handle, ref Matrix3x3f transformation, int margin, out double diff);

        [DllImport("ImageProcessingAmp", EntryPoint = "ComparePlaneAffineTrans_AbsDiff")]
        private static extern IntPtr ComparePlaneAffineTrans_AbsDiff(IntPtr handle, ref Matrix3x3f transformation, int margin, float brightness, out double diff);

        /// <summary>
        /// Bitmaps to register; Apply needs at least two, and when transformations are applied each
        /// entry is refilled in place with its resampled content.
        /// </summary>
        public PlanarBitmap[] Bitmaps;
        /// <summary>
        /// When null, Apply uses the middle entry of Bitmaps (index Length / 2) as the reference.
        /// </summary>
        public PlanarBitmap FixedBitmap;
        /// <summary>
        /// Resized by Apply to one matrix per bitmap. Each maps a pixel position in the fixed frame
        /// to the position to sample in that bitmap, and the fixed bitmap gets the identity.
        /// </summary>
        public Matrix3x3f[] ResultTransformations;
        /// <summary>
        /// When set, the bitmaps themselves are moved: by pixel shifting in the translation-only
        /// case, otherwise by resampling into the fixed bitmap's size.
        /// </summary>
        public bool ApplyTransformations = true;
        /// <summary>
        /// Depth of the translation pyramid. The instance AlignImage also uses 2^MaxShiftLevels as
        /// an upper bound on the shift in pixels, capped by the margin.
        /// </summary>
        public int MaxShiftLevels = 8;
        /// <summary>
        /// Allowed relative scale deviation, so 0.2 accepts factors from 0.8 to 1.2.
        /// </summary>
        public float MaxScale = 0.2f;
        // ca 20 degrees;
        public float MaxRotation = (float)(20 * Math.PI / 180);
        /// <summary>
        /// Mode that selects which parameter vector the refinement stage optimizes.
        /// </summary>
        public Transformations AllowedTransformations = Transformations.Translation;

        /// <summary>
        /// Top-left corner of the common crop in fixed-frame pixels, or zero when no crop was done.
        /// </summary>
        public Vector2f AutoCropTranslation { get; private set; }

        /// <summary>
        /// Crops all bitmaps to the region every transformed bitmap covers; only honoured together
        /// with ApplyTransformations.
        /// </summary>
        public bool AutoCrop = false;
        /// <summary>
        /// Chooses both the prefilter in FilterForCompare and the cost formula used by the
        /// refinement search.
        /// </summary>
        public CompareMethods CompareMethod = CompareMethods.Correlation;
        /// <summary>
        /// 0 means downsample by 2^3 for a first pass and then refine at full resolution. Any other
        /// value is the shift factor for a downsampled-only refinement.
        /// </summary>
        public int DownsamplingLevels = 0;

        /// <summary>
        /// Receives the overall completion in percent, from 0 to 100.
        /// </summary>
        public Action<float> ProgressCallback = null;

        /// <summary>
        /// Correlation minimizes the negated sum of products. AbsDiff minimizes the sum of absolute
        /// differences, with an extra gain parameter on the moving image.
        /// </summary>
        public enum CompareMethods
        {
            AbsDiff,
            Correlation
        }

        /// <summary>
        /// Each richer mode includes the bits of the simpler ones: Scaling is 3, Rotation is 5,
        /// Scaling | Rotation is 7 and Perspective is 15. This is why Apply can test "&gt;
        /// Translation" to mean anything beyond a shift.
        /// </summary>
        [Flags]
        public enum Transformations
        {
            Translation = 1,
            Scaling = 2 | Translation,
            Rotation = 4 | Translation,
            Perspective = 8 | Scaling | Rotation
        }

        /// <summary>
        /// Prepares a grayscale plane in place, in the same way for the fixed and the moving image,
        /// so that their costs are comparable.
        /// </summary>
        private void FilterForCompare(BitmapPlane plane)
        {
            // Correlation works on high-passed data, so uniform brightness offsets add little to
            // the product sum.
            if (CompareMethod == CompareMethods.Correlation)
            {
                //make brightness independent of local changes and smooth strong noise
                plane.IIRHighpass(2f, 32f);
                //we wan't a bit more smoothing in the Correlation mode as noise cross-corelates
                plane.IIRSmooth(10);
            }
            else
            {
                //smooth a little to reduce type A  noise
                plane.IIRSmooth(2);
                // Dividing by the mean brings the plane to a mean of 1, which lets the AbsDiff
                // gain parameter start at 1. A mean near zero is left unscaled to avoid dividing
                // by almost nothing.
                var brightness = plane.Mean();
                if (Math.Abs(brightness) > 1e-6)
                    plane.Mult(1 / brightness);
            }
        }

        /// <summary>
        /// Runs the whole registration in order: a translation pass for every bitmap, optional
        /// refinement on grayscale (downsampled and/or full size), optional resampling, and
        /// optional cropping. ResultTransformations holds the state that each stage passes to the
        /// next.
        /// </summary>
        public void Apply()
        {
            // Both a moving and a fixed image are needed; a single bitmap would leave nothing to
            // register.
            if (Bitmaps.Length < 2) throw new ArgumentException("Need at least 2 bitmaps");

            // Progress is counted in abstract steps. Each stage reports its share so the total
            // reaches the precomputed step count.
            Action<int> reportProgress;
            if (ProgressCallback == null)
                reportProgress = (s) => { };
            else
            {
                // Steps per moving bitmap: 1 for the translation pass, 4 for refinement and 1 for
                // resampling. For example, 3 bitmaps with Rotation and ApplyTransformations give
                // (1 + 4 + 1) * 2 = 12 steps, plus 1 if AutoCrop is on.
                int steps = 1;
                if (AllowedTransformations > Transformations.Translation)
                {
                    steps += 4;
                    if (ApplyTransformations)
                        steps += 1;
                }
                steps = steps * (Bitmaps.Length - 1);
                if (ApplyTransformations && AutoCrop)
                    ++steps;
                int progress = 0;

                reportProgress = (s) =>
                {
                    progress += s;
                    ProgressCallback(progress * 100f / steps);
                };
            }

            // Defaulting to the middle entry keeps the reference central in a sequence, e.g. index
            // 2 of 5.
            var fixedBitmap = FixedBitmap ?? Bitmaps[Bitmaps.Length / 2];

            // The fixed pyramid is shared across all moving bitmaps, so its downsampled levels are
            // built on the first call and reused afterwards.
            var fixedPyramid = new PlanarBitmap[MaxShiftLevels];
            fixedPyramid[0] = fixedBitmap;
            // Array.Resize creates the array when it is null and keeps entries that already exist.
            Array.Resize(ref ResultTransformations, Bitmaps.Length);

            for (int bmpIdx = 0; bmpIdx < Bitmaps.Length; bmpIdx++)
            {
                // Reference comparison: the fixed bitmap itself is not aligned and maps with the
                // identity.
                if (Bitmaps[bmpIdx] == fixedBitmap)
                {
                    ResultTransformations[bmpIdx] = Matrix3x3f.Identity;
                    continue;
                }
                // A fresh pyramid per bitmap, filled lazily by AlignImage; pixels are shifted only
                // in the translation-only mode, because the other modes later resample from the
                // unshifted data.
                var curPyramid = new PlanarBitmap[MaxShiftLevels];
                curPyramid[0] = Bitmaps[bmpIdx];

                //the first alignment is always only a translation
                var shift = AlignImage(curPyramid, fixedPyramid, 16,
                    ApplyTransformations && AllowedTransformations == Transformations.Translation, false);
                // Stores the integer shift as a matrix, with 0 in the first slot and unit factors
                // in the next two. These are the slots the rotation and scaling parameters fill
                // below, so later stages start from a pure translation.
                ResultTransformations[bmpIdx] = new Matrix3x3f(0, 1, 1,
                    shift.X, shift.Y);
                reportProgress(1);
            }
            // Refinement stage, run only for modes beyond plain translation.
            if (AllowedTransformations > Transformations.Translation)
            {
                //align on greyscale version which is faster and wont get confused be different colors
                var fixedGreyScale = fixedBitmap.ToGrayscalePlane(useGamma: true);
                // A factor of 3 means 1/8 size. Downsampling is used only when the reduced image
                // is still at least 64 pixels in each dimension, e.g. 1024x768 becomes 128x96,
                // while anything narrower than 512 stays at full size.
                var factor = DownsamplingLevels;
                if (DownsamplingLevels == 0)
                    factor = 3;
                bool canDownsample = (fixedGreyScale.Width >> factor) >= 64 && (fixedGreyScale.Height >> factor) >= 64;
                int steps = 4;
                if (canDownsample)
                {
                    // Keeps the refinement worth 4 progress steps per bitmap in total: all 4 go to
                    // the downsampled pass when it is the only one, or 1 here and 3 in the
                    // full-resolution pass.
                    int downsampledSteps = 4;
                    if (DownsamplingLevels == 0)
                    {
                        downsampledSteps = 1;
                        steps = 3;
                    }
                    // scaleMat multiplies coordinates by 2^factor. Passing it to
                    // TransformImageAffine makes each small output pixel sample the large source
                    // at 2^factor times its position.
                    var scaling = 1f / (1 << factor);
                    // A shift at 1/2^factor size is 2^factor times smaller, so the shift bound
                    // 2^MaxShiftLevels drops to match. The bound is restored right after the loop.
                    MaxShiftLevels -= factor;
                    var fixedGreyScaleDownsampled = new BitmapPlane(IntMath.Round(fixedGreyScale.Width * scaling), IntMath.Round(fixedGreyScale.Height * scaling));
                    var scaleMat = new Matrix3x3f(0, 1 / scaling, 1 / scaling, 0, 0);
                    TransformImageAffine(fixedGreyScale, fixedGreyScaleDownsampled, scaleMat);
                    FilterForCompare(fixedGreyScaleDownsampled);
                    // One scratch bitmap is reused for every moving image; New reallocates it to
                    // each image's reduced size.
                    var downsampledImage = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                    for (int i = 0; i < Bitmaps.Length; i++)
                    {
                        if (Bitmaps[i] == fixedBitmap)
                            continue;
                        //convert to greyscale
                        var gammaBitmap = new PlanarBitmap(1, Bitmaps[i].Gamma);
                        // Wraps the grayscale plane in a one-plane bitmap so the bitmap overload
                        // of TransformImageAffine can downsample it.
                        gammaBitmap.Planes[0] = Bitmaps[i].ToGrayscalePlane(useGamma: true);

                        downsampledImage.New(IntMath.Round(gammaBitmap.Width * scaling), IntMath.Round(gammaBitmap.Height * scaling),
                            1, gammaBitmap.Gamma);
                        TransformImageAffine(gammaBitmap, downsampledImage, scaleMat);
                        FilterForCompare(downsampledImage[0]);

                        // The full-size matrix T is carried into the small frame as S^-1 T S,
                        // optimized there, and brought back as S T' S^-1. With S scaling by 8, a
                        // full-size shift of (40, 16) becomes (5, 2) in the small frame.
                        ResultTransformations[i] = scaleMat *
                            AlignImage(downsampledImage[0], fixedGreyScaleDownsampled, (scaleMat.Invert() * ResultTransformations[i] * scaleMat)) * scaleMat.Invert();
                        reportProgress(downsampledSteps);

                    }
                    // Restores the shift bound lowered above, so the full-resolution pass and
                    // later calls see the configured value.
                    MaxShiftLevels += factor;
                }
                // The full-resolution pass refines the current estimate when no downsampled pass
                // ran, or when the default two-stage scheme is in use.
                if (!canDownsample || DownsamplingLevels == 0)
                {
                    // The fixed grayscale is filtered once here; each moving grayscale gets the
                    // same filter below, so the two stay comparable.
                    FilterForCompare(fixedGreyScale);
                    for (int i = 0; i < Bitmaps.Length; i++)
                    {
                        if (Bitmaps[i] == fixedBitmap)
                            continue;
                        var grayScale = Bitmaps[i].ToGrayscalePlane(useGamma: true);
                        FilterForCompare(grayScale);
                        ResultTransformations[i] = AlignImage(grayScale, fixedGreyScale, ResultTransformations[i]);
                        reportProgress(steps);
                    }
                }
                if (ApplyTransformations)
                {
                    for (int i = 0; i < Bitmaps.Length; i++)
                    {
                        if (Bitmaps[i] == fixedBitmap)
                            continue;
                        // TakeOver moves the pixel data into imgCopy, which lets the caller's
                        // bitmap object be refilled at the fixed bitmap's size. Each output pixel
                        // then samples imgCopy at its transformed position.
                        var imgCopy = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                        imgCopy.TakeOver(Bitmaps[i]);
                        Bitmaps[i].New(fixedBitmap.Width, fixedBitmap.Height, imgCopy.PlaneCount, imgCopy.Gamma);
                        TransformImage(imgCopy, Bitmaps[i], ResultTransformations[i]);
                        reportProgress(1);
                    }
                }
            }
            if (ApplyTransformations && AutoCrop)
            {
                // Starts with the full range and intersects, for each bitmap, the fixed-frame span
                // its corners map to. The result is the region every bitmap covers.
                int minX = 0;
                int minY = 0;
                int maxX = int.MaxValue;
                int maxY = int.MaxValue;
                // The inverse maps the bitmap's corners back into the fixed frame. For example, a
                // shift of (5, -3) on a 100x80 frame maps (0,0) to (-5,3) and (99,79) to (94,82).
                // Together with the fixed bitmap's identity this gives x 0..94 and y 3..79.
                for (int i = 0; i < Bitmaps.Length; i++)
                {
                    var transInv = ResultTransformations[i].Invert();
                    var p = transInv.Transform(Vector2f.Zeros);
                    minX = Math.Max(minX, IntMath.Round(p.X));
                    minY = Math.Max(minY, IntMath.Round(p.Y));
                    p = transInv.Transform(new Vector2f(Bitmaps[i].Width - 1, Bitmaps[i].Height - 1));
                    maxX = Math.Min(maxX, IntMath.Round(p.X));
                    maxY = Math.Min(maxY, IntMath.Round(p.Y));
                }
                // Bounds are inclusive, hence + 1; the example above yields 95 x 77.
                int finalWidth = maxX - minX + 1, finalHeight = maxY - minY + 1;

                // Each bitmap is rebuilt at the common size with its content pasted at (-minX,
                // -minY), so the crop corner lands at the origin; the bitmaps are independent, so
                // this runs in parallel.
                Parallel.ForEach(Bitmaps, bitmap =>
                {
                    if ((minX > 0 || maxY > 0 || finalWidth != bitmap.Width || finalHeight != bitmap.Height))
                    {
                        var imgCopy = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                        imgCopy.TakeOver(bitmap);
                        bitmap.New(finalWidth, finalHeight, imgCopy.PlaneCount, imgCopy.Gamma);
                        bitmap.PasteImage(imgCopy, -minX, -minY);
                    }
                });
                // Lets callers relate cropped pixel positions back to the fixed frame by adding
                // this offset.
                AutoCropTranslation = new Vector2f(minX, minY);
                reportProgress(1);
            }
            else
                AutoCropTranslation = Vector2f.Zeros;
        }

        /// <summary>
        /// Convenience overload that builds the pyramids from single bitmaps and caps the depth at
        /// 10 levels before delegating.
        /// </summary>
        public static Vector2i AlignImage(PlanarBitmap image, PlanarBitmap fixedImage, int maxLevels, int minCompareArea, bool doShift, bool shiftPatchFixedImage)
        {
            //the macro calc won't allow too large downsampling levels
            maxLevels = Math.Min(10, maxLevels);
            var curPyramid = new PlanarBitmap[maxLevels];
            curPyramid[0] = image;
            var fixedPyramid = new PlanarBitmap[maxLevels];
            fixedPyramid[0] = fixedImage;
            return AlignImage(curPyramid, fixedPyramid, minCompareArea, doShift, shiftPatchFixedImage);
        }

        /// <summary>
        /// Finds an integer translation by coarse-to-fine search. At the coarsest usable level it
        /// tests the current estimate and its 8 neighbours. At each finer level it doubles the best
        /// estimate and tests again. Missing pyramid levels are built in place, so callers can
        /// reuse the filled arrays.
        /// </summary>
        public static Vector2i AlignImage(PlanarBitmap[] image, PlanarBitmap[] fixedImage, int minCompareArea = 16, bool doShift = true, bool shiftPatchFixedImage = false)
        {
            var frame0 = image[0];
            var fixedFrame0 = fixedImage[0];
            // Drops levels until both images are at least minCompareArea pixels in each dimension.
            // For 640x480 with 8 levels and 16, level 5 gives 480/32 = 15 and is rejected, so
            // level 4 (40x30) is used.
            int maxLevel = image.Length - 1;
            //determine the smallest allowed down sampling
            while (maxLevel >= 0 && (frame0.Width / (1 << maxLevel) < minCompareArea
                || frame0.Height / (1 << maxLevel) < minCompareArea
                || fixedFrame0.Width / (1 << maxLevel) < minCompareArea
                || fixedFrame0.Height / (1 << maxLevel) < minCompareArea)
                )
                --maxLevel;
            // The estimate starts at (0,0). From level L the search can reach up to 2^(L+1) - 1
            // pixels, e.g. 31 from level 4.
            var result = new Vector2i();
            //do alignment if possible
            if (maxLevel >= 0)
            {
                //generate the missing downsampled images for image and fixedImage
                for (int levelIdx = 1; levelIdx <= maxLevel; levelIdx++)
                {
                    // Levels are built in increasing order because each one halves the level above
                    // it.
                    if (fixedImage[levelIdx] == null)
                    {
                        var resizeHalf = new ResizeHalfOperation();
                        resizeHalf.SrcBitmap = fixedImage[levelIdx - 1];
                        resizeHalf.DstBitmap = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                        resizeHalf.Apply();
                        fixedImage[levelIdx] = resizeHalf.DstBitmap;
                    }
                    if (image[levelIdx] == null)
                    {
                        var resizeHalf = new ResizeHalfOperation();
                        resizeHalf.SrcBitmap = image[levelIdx - 1];
                        resizeHalf.DstBitmap = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                        resizeHalf.Apply();
                        image[levelIdx] = resizeHalf.DstBitmap;
                    }
                }
                //align by gradient search from low resolution, starting at (0, 0)
                var sync = new object();
                // Coarse to fine: the estimate from the previous level is doubled before the local
                // ±1 search.
                for (int levelIdx = maxLevel; levelIdx >= 0; --levelIdx)
                {
                    //scale the estimate from previous level
                    result.X *= 2;
                    result.Y *= 2;
                    //big enough for worst case shift in all 3 alignments
                    var fixedRect = new ROI(Math.Abs(result.X) + 1, Math.Min(image[levelIdx].Width, fixedImage[levelIdx].Width) - Math.Abs(result.X) - 2,
                        Math.Abs(result.Y) + 1, Math.Min(image[levelIdx].Height, fixedImage[levelIdx].Height) - Math.Abs(result.Y) - 2);
                    // bestError and bestPos are shared by the parallel rows and only touched under
                    // sync.
                    float bestError = float.PositiveInfinity;
                    Vector2i bestPos = new Vector2i();

                    //calculate costs in parallel for 9 hypothesis (all neighbors and the current one)
                    Parallel.For(-1, 2, (y) =>
                    {
                        for (int x = -1; x <= 1; x++)
                        {
                            var testFixedRect = fixedRect;
                            testFixedRect.Offset(result.X + x, result.Y + y);
                            // Compares the fixed region with the same-sized region of the image
                            // offset by the candidate shift. fixedRect was inset by the estimate
                            // plus one pixel, so every offset stays inside both images.
                            float cost = CompareImagesDiff(fixedImage[levelIdx], image[levelIdx], fixedRect, testFixedRect);
                            lock (sync)
                    {
                                // On equal cost the centre wins, so a flat cost surface does not
                                // drift the estimate.
                                if (cost < bestError || (cost == bestError && (x == 0) && (y == 0)))
                                {
                                    bestError = cost;
                                    bestPos = new Vector2i(x, y);
                                }
                            }
                        }
                    });

                    // Only the relative best move is added, which keeps the level update within ±1
                    // pixel.
                    result.X += bestPos.X;
                    result.Y += bestPos.Y;
                }
                // image[1] serves as scratch. It is first filled with either the fixed or the
                // original image as background, the original is pasted shifted by -result, and
                // frame0 then takes over that buffer. This leaves the caller's bitmap object
                // holding the shifted pixels.
                if (doShift && (result.X != 0 || result.Y != 0))
                {//we want to align images
                    if (shiftPatchFixedImage)
                        image[1].Assign(fixedFrame0);
                    else
                        image[1].Assign(frame0);
                    // The negative offset moves content so that a fixed-frame position now reads
                    // the pixel that was result pixels away.
                    image[1].PasteImage(frame0, -result.X, -result.Y);
                    frame0.TakeOver(image[1]);
                    //the smaller sizes to do not fit any more
                    for (int levelIdx = 1; levelIdx < image.Length; levelIdx++)
                        image[levelIdx] = null;
                    //the fixed image will be freed by calling program as only the VM instance outside this call knows
                    //if there are other references
                }
            }
            return result;
        }

        /// <summary>
        /// Cost for translation plus uniform scale about the origin, with no matrix. Parameters are
        /// [dx/500, dy/500, scale-1], and each fixed pixel (x,y) samples the image at (x*scale+dx,
        /// y*scale+dy).
        /// </summary>
        private static unsafe double ComparePlaneTranslateScale_Correlation(BitmapPlane image, BitmapPlane fixedImage, double[] param, int margin)
        {
            // Undoes the translation normalization, so a parameter of 0.01 becomes a 5-pixel
            // shift.
            var dx = (float)param[0] * TranslationNormalization;
            var dy = (float)param[1] * TranslationNormalization;
            float scale = (float)param[2] + 1;

            double diff = 0;
            // Rows inside the margin run in parallel with a per-thread float sum. The finally
            // delegate merges the sums under a lock on param, which serves only as a shared lock
            // object here.
            Parallel.For(margin, fixedImage.Height - margin,
                () => 0f,
                (y, state, sum) =>
                {
                    var yp = y * scale + dy;
                    fixed (float* fims = &fixedImage.Elements[y, 0])
                        for (int x = margin + (y % ComparePixelStep); x < fixedImage.Width - margin; x += ComparePixelStep)
                            sum += fims[x] * image.GetPixelInterpolate(x * scale + dx, yp);
                    return sum;
                },
                (sum) => { lock (param) { diff += sum; }; });
            //negative correlation as we want to minimum
            return -diff;
        }

        /// <summary>
        /// Same sampling as the correlation variant, but sums |fixed - gain * image|, where the
        /// gain is the extra AbsDiff parameter.
        /// </summary>
        private static unsafe double ComparePlaneTranslateScale_AbsDiff(BitmapPlane image, BitmapPlane fixedImage, double[] param, int margin, float brightness)
        {
            var dx = (float)param[0] * TranslationNormalization;
            var dy = (float)param[1] * TranslationNormalization;
            float scale = (float)param[2] + 1;

            double diff = 0;
            Parallel.For(margin, fixedImage.Height - margin,
                () => 0f,
                (y, state, sum) =>
                {
                    var yp = y * scale + dy;
                    fixed (float* fims = &fixedImage.Elements[y, 0])
                        for (int x = margin + (y % ComparePixelStep); x < fixedImage.Width - margin; x += ComparePixelStep)
                            sum += (float)Math.Abs(fims[x] - brightness * image.GetPixelInterpolate(x * scale + dx, yp));
                    return sum;
                },
                (sum) => { lock (param) { diff += sum; }; });
            return diff;
        }


        /// <summary>
        /// Affine cost using a prepared matrix. Each fixed pixel is mapped by TransformAffine into
        /// the image and interpolated there, and the negated product sum is returned so that better
        /// overlap means a lower cost.
        /// </summary>
        private static unsafe double ComparePlaneAffineTrans_Correlation(BitmapPlane image, BitmapPlane fixedImage, double[] param, Matrix3x3f transformation, int margin)
        {
            double diff = 0;
            Parallel.For(margin, fixedImage.Height - margin,
                () => 0f,
                (y, state, sum) =>
                {
                    //transformation is fixed->shifted
                    Vector2f p = new Vector2f(0, y);
                    fixed (float* fims = &fixedImage.Elements[y, 0])
                        for (int x = margin + (y % ComparePixelStep); x < fixedImage.Width - margin; x += ComparePixelStep)
                        {
                            p.X = x;
                            var pp = transformation.TransformAffine(p);
                            sum += fims[x] * image.GetPixelInterpolate(pp.X, pp.Y);
                        }
                    return sum;
                },
                (sum) => { lock (param) { diff += sum; }; });
            //negative correlation as we want to minimum
            return -diff;
        }

        /// <summary>
        /// Absolute-difference counterpart of the affine cost, with brightness as the gain applied
        /// to the sampled image before subtracting.
        /// </summary>
        private static unsafe double ComparePlaneAffineTrans_AbsDiff(BitmapPlane image, BitmapPlane fixedImage, double[] param, Matrix3x3f transformation, int margin, float brightness)
        {
            double diff = 0;
            Parallel.For(margin, fixedImage.Height - margin,
                () => 0f,
                (y, state, sum) =>
                {
                    //transformation is fixed->shifted, so we need to apply the inverse transformation for determine the pos in the image
                    Vector2f p = new Vector2f(0, y);
                    fixed (float* fims = &fixedImage.Elements[y, 0])
                        for (int x = margin + (y % ComparePixelStep); x < fixedImage.Width - margin; x += ComparePixelStep)
                        {
                            p.X = x;
                            var pp = transformation.TransformAffine(p);
                            sum += (float)Math.Abs(fims[x] - brightness * image.GetPixelInterpolate(pp.X, pp.Y));
                        }
                    return sum;
                },
                (sum) => { lock (param) { diff += sum; }; });
            return diff;
        }

        /// <summary>
        /// Perspective cost built from the nine-parameter vector. Besides the product sum, it
        /// counts the fixed pixels that land outside the image.
        /// </summary>
        private static unsafe double ComparePlanePerspectiveTrans_Correlation(BitmapPlane image, BitmapPlane fixedImage, double[] param, int margin)
        {
            var transformation = PerspectiveParamToTransformation(param);
            double diff = 0;
            int outsideCount = 0;
            Parallel.For(margin, fixedImage.Height - margin,
                () => 0f,
                (y, state, sum) =>
                {
                    //transformation is fixed->shifted, so we need to apply the inverse transformation for determine the pos in the image
                    Vector2f p = new Vector2f(0, y);
                    fixed (float* fims = &fixedImage.Elements[y, 0])
                        for (int x = margin + (y % ComparePixelStep); x < fixedImage.Width - margin; x += ComparePixelStep)
                        {
                            p.X = x;
                            var pp = transformation.Transform(p);
                            // The negated tests also count NaN coordinates as outside. The sum
                            // still includes these samples, but if more than a quarter of
                            // image.Size lands outside (e.g. over 30000 for 400x300), the cost
                            // becomes infinite.
                            if (!(pp.X >= 0) || !(pp.Y >= 0) || pp.X >= image.Width || pp.Y >= image.Height) Interlocked.Increment(ref outsideCount);
                            //compare image with fixed image, for non integer positions use linear interpolation
                            sum += fims[x] * image.GetPixelInterpolate(pp.X, pp.Y);
                        }
                    return sum;
                },
                (sum) => { lock (param) { diff += sum; }; });
            //negative correlation as we want to minimum
            //if more than 25% outside use maximum comparison value
            if (outsideCount * 4 > image.Size)
                return float.PositiveInfinity;
            // Negated so that a larger correlation is the smaller value the optimizer looks for.
            return -diff;
        }

        private static unsafe double ComparePlanePerspectiveTrans_AbsDiff(BitmapPlane image, BitmapPlane fixedImage, double[] param, int margin, float brightness)
        {
            var transformation = PerspectiveParamToTransformation(param);
            double diff = 0;
            int outsideCount = 0;
            Parallel.For(margin, fixedImage.Height - margin,
                () => 0f,
                (y, state, sum) =>
                {
                    //transformation is fixed->shifted, so we need to apply the inverse transformation for determine the pos in the image
                    Vector2f p = new Vector2f(0, y);
                    fixed (float* fims = &fixedImage.Elements[y, 0])
                        for (int x = margin + (y % ComparePixelStep); x < fixedImage.Width - margin; x += ComparePixelStep)
                        {
                            p.X = x;
                            var pp = transformation.Transform(p);
                            if (!(pp.X >= 0) || !(pp.Y >= 0) || pp.X >= image.Width || pp.Y >= image.Height) Interlocked.Increment(ref outsideCount);
                            //compare image with fixed image, for non integer positions use linear interpolation
                            sum += (float)Math.Abs(fims[x] - brightness * image.GetPixelInterpolate(pp.X, pp.Y));
                        }
                    return sum;
                },
                (sum) => { lock (param) { diff += sum; }; });
            //if more than 25% outside use maximum comparison value
            if (outsideCount * 4 > image.Size)
                return float.PositiveInfinity;
            return diff;
        }

        /// <summary>
        /// The nine parameters are offsets from the identity matrix. The diagonal entries add 1 and
        /// the translation entries are scaled by 500, so an all-zero vector gives the identity.
        /// </summary>
        private static Matrix3x3f PerspectiveParamToTransformation(double[] param)
        {
            return new Matrix3x3f()
            {
                M11 = (float)param[0] + 1,
                M12 = (float)param[1],
                M13 = (float)param[2] * TranslationNormalization,
                M21 = (float)param[3],
                M22 = (float)param[4] + 1,
                M23 = (float)param[5] * TranslationNormalization,
                M31 = (float)param[6],
                M32 = (float)param[7],
                M33 = (float)param[8] + 1
            };
        }

        /// <summary>
        /// Inverse of PerspectiveParamToTransformation, so an identity matrix yields nine zeros.
        /// </summary>
        private static double[] TransformationToPerspectiveParam(Matrix3x3f trans)
        {
            return new double[] { trans.M11 - 1, trans.M12, trans.M13 / TranslationNormalization, trans.M21, trans.M22 - 1, trans.M23 / TranslationNormalization, trans.M31, trans.M32, trans.M33 - 1 };
        }

        /// <summary>
        /// Parameter layout [tx/500, ty/500, scale-1, rotation]. The same scale fills both axes and
        /// param[3] goes into the slot that MaxRotation limits.
        /// </summary>
        private static Matrix3x3f RotationScalingParamToTransformation(double[] param)
        {
            return new Matrix3x3f((float)param[3], (float)param[2] + 1, (float)param[2] + 1,
                (float)param[0] * TranslationNormalization, (float)param[1] * TranslationNormalization);
        }


        /// <summary>
        /// Keeps only the starting matrix's translation; scale and rotation start from zero
        /// offsets.
        /// </summary>
        private static double[] TransformationToRotationScalingParam(Matrix3x3f trans)
        {
            return new double[] { trans.M13 / TranslationNormalization, trans.M23 / TranslationNormalization, 0, 0 };
        }

        /// <summary>
        /// Layout [tx/500, ty/500, rotation] with the scale fixed at 1.
        /// </summary>
        private static Matrix3x3f RotationParamToTransformation(double[] param)
        {
            return new Matrix3x3f((float)param[2], 1, 1,
                (float)param[0] * TranslationNormalization, (float)param[1] * TranslationNormalization);
        }


        /// <summary>
        /// Keeps the translation and starts the rotation at zero.
        /// </summary>
        private static double[] TransformationToRotationParam(Matrix3x3f trans)
        {
            return new double[] { trans.M13 / TranslationNormalization, trans.M23 / TranslationNormalization, 0 };
        }

        /// <summary>
        /// Layout [tx/500, ty/500, scale-1] with rotation 0.
        /// </summary>
        private static Matrix3x3f ScalingParamToTransformation(double[] param)
        {
            return new Matrix3x3f(0, (float)param[2] + 1, (float)param[2] + 1,
                (float)param[0] * TranslationNormalization, (float)param[1] * TranslationNormalization);
        }

        /// <summary>
        /// Estimates the scale as the mean of the two diagonal entries, so M11 = M22 = 1.1 gives
        /// 0.1.
        /// </summary>
        private static double[] TransformationToScalingParam(Matrix3x3f trans)
        {
            return new double[] { trans.M13 / TranslationNormalization, trans.M23 / TranslationNormalization, (trans.M11 + trans.M22) / 2 - 1 };
        }

        /// <summary>
        /// Appends the AbsDiff gain parameter, starting at 1 to match the unit mean that
        /// FilterForCompare gives both planes. The cost functions read it as the last element.
        /// </summary>
        private void AddScalingParam(ref double[] param)
        {
            Array.Resize(ref param, param.Length + 1);
            param[param.Length-1] = 1;
        }
        /// <summary>
        /// Refines a transformation between two filtered grayscale planes with Hooke-Jeeves,
        /// choosing the parameter layout by AllowedTransformations. keepAlive coordinates with the
        /// native setup task: 0 while setting up, 1 when native compares are usable, 2 after a
        /// native failure (managed fallback) and 3 once the search is done.
        /// </summary>
        private Matrix3x3f AlignImage(BitmapPlane grayImage, BitmapPlane grayFixedImage,
            Matrix3x3f? startingGuess = default(Matrix3x3f?))
        {
            //start the AMP activity (if availabale) on a Task
            int keepAlive = 0;

            IntPtr ampHandle = IntPtr.Zero;
            // Native setup runs on its own task. The wait loop below relies on this call changing
            // keepAlive from 0, because nothing else in this method does.
            Task amp = Task.Factory.StartNew(() =>
            {
              
                AMP.TracePrefix = "Registration AMP";
                
                ampHandle = AMP.ComparePlaneSetup(grayImage, grayFixedImage, ref keepAlive);

            });

            var traceLog = (StringBuilder)null;

            // Excludes an eighth of the smaller side at every border from the cost, e.g. 48 pixels
            // for 512x384, so moderate shifts do not sample outside the image.
            int margin = Math.Min(grayFixedImage.Width, grayFixedImage.Height) / 8;
            // The shift bound in normalized units. With MaxShiftLevels 5 and a margin of 48 it is
            // min(32, 48)/500 = 0.064.
            var maxShift = Math.Min(1 << MaxShiftLevels, margin) / TranslationNormalization;

            // The optimizer's initial step in parameter units, 0.5 pixel for translations.
            double deltaI = 0.001;
            // Polls every 100 ms until setup reports a state, so the first cost evaluation knows
            // whether native compares exist.
            while (keepAlive == 0)
                System.Threading.Thread.Sleep(100);
            Matrix3x3f result;
            try
            {
                // Only exact flag combinations are accepted. Translation alone, or any mix not
                // listed, reaches the NotImplementedException below.
                if (AllowedTransformations == Transformations.Perspective)
                {
                    //initial guess to get us on the right track
                    var guess = startingGuess.HasValue ? TransformationToPerspectiveParam(startingGuess.Value) : new double[9];

                    // AbsDiff appends the gain, so its vector has 10 entries instead of 9.
                    if (CompareMethod == CompareMethods.AbsDiff)
                        AddScalingParam(ref guess);

                    // The image diagonal serves as the reference length for the zoom check.
                    double diagLength = new Vector2f(grayImage.Width, grayImage.Height).Length();
                    // Perspective checks are done on transformed points in pixels, so the bound is
                    // converted back from normalized units.
                    maxShift = maxShift * TranslationNormalization;

                    //the correlation value will be the "error" we want to minimize
                    Func<double[], double> costFunction = param =>
                        {

                            var trans = PerspectiveParamToTransformation(guess);
                            //normalize for the following checks
                            var test = trans.Transform(Vector2f.Zeros);
                            //limit the translation to less then image size
                            if (!(Math.Abs(test.X) <= maxShift) || !(Math.Abs(test.Y) <= maxShift)) return float.PositiveInfinity;
                            //compute the scalar of the image corners to check the z-scaling
                            var uv = trans.Transform(new Vector2f(grayImage.Width, grayImage.Height));
                            // Ratio of the original diagonal to the mapped diagonal from the
                            // mapped origin. With MaxScale 0.2, any ratio outside 0.8..1.2 is
                            // rejected with an infinite cost.
                            var scalar = diagLength / test.Dist(uv);
                            //limit the zoom factor
                            if (scalar > 1 + MaxScale || scalar < 1 - MaxScale) return float.PositiveInfinity;

                            // Native evaluation is tried only while setup succeeded. Any exception
                            // sets keepAlive to 2, so this and every later call use the managed
                            // compare.
                            if (keepAlive == 1)
                            {
                                try
                                {
                                    double res;
                                    if (CompareMethod == CompareMethods.Correlation)
                                        AMPNotSupported.ThrowIfFailed(ComparePlanePerspectiveTrans_Correlation(ampHandle, ref trans, margin, out res));
                                    else
                                        AMPNotSupported.ThrowIfFailed(ComparePlanePerspectiveTrans_AbsDiff(ampHandle, ref trans, margin, (float)guess[guess.Length - 1], out res));

                                    return res;
                                }
                                catch
                                {
                                    keepAlive = 2;
                                }
                            }
                            if (CompareMethod == CompareMethods.Correlation)
                                return ComparePlanePerspectiveTrans_Correlation(grayImage, grayFixedImage, param, margin);

                            return ComparePlanePerspectiveTrans_AbsDiff(grayImage, grayFixedImage, param, margin, (float)guess[guess.Length - 1]);
                        };
                    // Perspective gets 4000 iterations because it has more parameters. The result
                    // is read back from guess, so the optimizer's best point must end up in that
                    // array.
                    HookeJeevesOptimization.Optimize(guess, costFunction, deltaI, 4000, traceLog: traceLog);
                    result = PerspectiveParamToTransformation(guess);
                }
                else if (AllowedTransformations == (Transformations.Scaling | Transformations.Rotation))
                {
                    //initial guess to get us on the right track
                    var guess = startingGuess.HasValue ? TransformationToRotationScalingParam(startingGuess.Value) : new double[4];

                    if (CompareMethod == CompareMethods.AbsDiff)
                        AddScalingParam(ref guess);
                    //the correlation value will be the "error" we want to minimize
                    Func<double[], double> costFunction = param =>
                    {

                        // Out-of-range candidates return infinity, which keeps the search inside
                        // the shift, scale and rotation limits without constraints in the
                        // optimizer.
                        if (Math.Abs(param[0]) > maxShift || Math.Abs(param[1]) > maxShift) return double.PositiveInfinity;
                        if (Math.Abs(param[2]) > MaxScale) return double.PositiveInfinity;
                        if (Math.Abs(param[3]) > MaxRotation) return double.PositiveInfinity;

                        var trans = RotationScalingParamToTransformation(param);

                        if (keepAlive == 1)
                        {
                            try
                            {
                                double res;
                                if (CompareMethod == CompareMethods.Correlation)
                                    AMPNotSupported.ThrowIfFailed(ComparePlaneAffineTrans_Correlation(ampHandle, ref trans, margin, out res));
                                else
                                    AMPNotSupported.ThrowIfFailed(ComparePlaneAffineTrans_AbsDiff(ampHandle, ref trans, margin, (float)guess[guess.Length - 1], out res));
                                return res;
                            }
                            catch
                            {
                                keepAlive = 2;
                            }
                        }
                        if (CompareMethod == CompareMethods.Correlation)
                            return ComparePlaneAffineTrans_Correlation(grayImage, grayFixedImage, param, trans, margin);
                        return ComparePlaneAffineTrans_AbsDiff(grayImage, grayFixedImage, param, trans, margin, (float)guess[guess.Length - 1]);

                    };
                    // Converts the optimized vector back into a matrix in the same layout the cost
                    // function used.
                    HookeJeevesOptimization.Optimize(guess, costFunction, deltaI, 1000, traceLog: traceLog);
                    result = RotationScalingParamToTransformation(guess);

                }
                else if (AllowedTransformations == Transformations.Rotation)
                {
                    //initial guess to get us on the right track
                    var guess = startingGuess.HasValue ? TransformationToRotationParam(startingGuess.Value) : new double[3];

                    if (CompareMethod == CompareMethods.AbsDiff)
                        AddScalingParam(ref guess);
                    //the correlation value will be the "error" we want to minimize
                    Func<double[], double> costFunction = param =>
                    {

                        // Rotation-only bounds: the translation within maxShift and the angle
                        // within MaxRotation, about 20 degrees by default.
                        if (Math.Abs(param[0]) > maxShift || Math.Abs(param[1]) > maxShift) return double.PositiveInfinity;
                        if (Math.Abs(param[2]) > MaxRotation) return double.PositiveInfinity;

                        var trans = RotationParamToTransformation(param);
                        if (keepAlive == 1)
                        {
                            try
                            {
                                double res;
                                if (CompareMethod == CompareMethods.Correlation)
                                    AMPNotSupported.ThrowIfFailed(ComparePlaneAffineTrans_Correlation(ampHandle, ref trans, margin, out res));
                                else
                                    AMPNotSupported.ThrowIfFailed(ComparePlaneAffineTrans_AbsDiff(ampHandle, ref trans, margin, (float)guess[guess.Length - 1], out res));
                                return res;
                            }
                            catch
                            {
                                keepAlive = 2;
                            }
                        }
                        if (CompareMethod == CompareMethods.Correlation)
                            return ComparePlaneAffineTrans_Correlation(grayImage, grayFixedImage, param, trans, margin);
                        return ComparePlaneAffineTrans_AbsDiff(grayImage, grayFixedImage, param, trans, margin, (float)guess[guess.Length-1]);
                    };
                    HookeJeevesOptimization.Optimize(guess, costFunction, deltaI, 1000, traceLog: traceLog);
                    result = RotationParamToTransformation(guess);

                }
                else if (AllowedTransformations == Transformations.Scaling)
                {
                    //initial guess to get us on the right track
                    var guess = startingGuess.HasValue ? TransformationToScalingParam(startingGuess.Value) : new double[3];

                    if (CompareMethod == CompareMethods.AbsDiff)
                        AddScalingParam(ref guess);
                    //the correlation value will be the "error" we want to minimize 

                    Func<double[], double> costFunction = param =>
                        {
                            // Scaling mode: the native path takes a matrix, while the managed
                            // fallback evaluates the parameters directly with the translate-scale
                            // compares.
                            if (Math.Abs(param[0]) > maxShift || Math.Abs(param[1]) > maxShift) return double.PositiveInfinity;
                            if (Math.Abs(param[2]) > MaxScale) return double.PositiveInfinity;
                            if (keepAlive == 1)
                            {
                                try
                                {
                                    double res;
                                    var trans = ScalingParamToTransformation(guess);
                                    if (CompareMethod == CompareMethods.Correlation)
                                        AMPNotSupported.ThrowIfFailed(ComparePlaneAffineTrans_Correlation(ampHandle, ref trans, margin, out res));
                                    else
                                        AMPNotSupported.ThrowIfFailed(ComparePlaneAffineTrans_AbsDiff(ampHandle, ref trans, margin, (float)guess[guess.Length - 1], out res));
                                    return res;
                                }
                                catch
                                {
                                    keepAlive = 2;
                                }
                            }
                            if (CompareMethod == CompareMethods.Correlation)
                                return ComparePlaneTranslateScale_Correlation(grayImage, grayFixedImage, param, margin);
                            return ComparePlaneTranslateScale_AbsDiff(grayImage, grayFixedImage, param, margin, (float)guess[guess.Length - 1]);
                        };
                    // Same iteration budget as the other affine modes.
                    HookeJeevesOptimization.Optimize(guess, costFunction, deltaI, 1000, traceLog: traceLog);
                    result = ScalingParamToTransformation(guess);
                }
                else
                    throw new NotImplementedException(AllowedTransformations + " not supported");
                // Marks native acceleration as enabled only after a full search ran through it
                // without failing.
                if (keepAlive == 1)
                    AMP.Status = AMPStatus.Enabled;
            }
            finally
            {
                // Signals the setup task that the search is over, then waits for it, so no task
                // outlives this call.
                keepAlive = 3;
                amp.Wait();
            }
            return result;
        }

        /// <summary>
        /// Resamples dst from src by pulling: each destination pixel is mapped by TransformAffine
        /// into source coordinates and interpolated there. Rows are filled in parallel.
        /// </summary>
        public static unsafe void TransformImageAffine(BitmapPlane srcPlane, BitmapPlane dstPlane, Matrix3x3f transformation)
        {
            Parallel.For(0, dstPlane.Height, (y) =>
            {
                Vector2f pos = new Vector2f(0, y);
                fixed (float* ptr = &dstPlane.Elements[y, 0])
                    for (int x = 0; x < dstPlane.Width; x += 1)
                    {
                        pos.X = x;
                        var tex = transformation.TransformAffine(pos);
                        ptr[x] = srcPlane.GetPixelInterpolate(tex.X, tex.Y);
                    }
            });
        }

        /// <summary>
        /// Transforms plane by plane, with the destination's plane count deciding how many planes
        /// are processed.
        /// </summary>
        public static void TransformImageAffine(PlanarBitmap srcImage, PlanarBitmap dstImage, Matrix3x3f transformation)
        {
            for (int planeIdx = 0; planeIdx < dstImage.PlaneCount; planeIdx++)
                RegistrationOperation.TransformImageAffine(srcImage[planeIdx], dstImage[planeIdx], transformation);
        }

        /// <summary>
        /// Uses the affine path when the matrix has no perspective part. Otherwise it maps every
        /// destination pixel with the full Transform and interpolates the source per plane.
        /// </summary>
        public static unsafe void TransformImage(PlanarBitmap srcImage, PlanarBitmap dstImage, Matrix3x3f transformation)
        {
            // The affine path skips the perspective terms per pixel.
            if (transformation.IsAffine())
            {
                TransformImageAffine(srcImage, dstImage, transformation);
                return;
            }

            for (int planeIdx = 0; planeIdx < dstImage.PlaneCount; planeIdx++)
            {
                var srcPlane = srcImage[planeIdx];
                var dstPlane = dstImage[planeIdx];

                Parallel.For(0, dstPlane.Height, (y) =>
                {
                    Vector2f pos = new Vector2f(0, y);
                    fixed (float* ptr = &dstPlane.Elements[y, 0])
                        for (int x = 0; x < dstPlane.Width; x += 1)
                        {
                            pos.X = x;
                            var tex = transformation.Transform(pos);
                            ptr[x] = srcPlane.GetPixelInterpolate(tex.X, tex.Y);
                        }
                });
            }
        }

        /// <summary>
        /// Mean absolute difference, over the common planes, between fixedRect of the fixed image
        /// and the equally sized imageRect of the image (Right and Bottom included).
        /// </summary>
        private static float CompareImagesDiff(PlanarBitmap fixedImage, PlanarBitmap image, ROI fixedRect, ROI imageRect)
        {
            // The two rectangles have the same size, so a single offset relates every fixed pixel
            // to its image pixel.
            int dx = imageRect.Left - fixedRect.Left;
            int dy = imageRect.Top - fixedRect.Top;
            int planeCount = Math.Min(fixedImage.PlaneCount, image.PlaneCount);
            double diff = 0;
            for (int p = 0; p < planeCount; p++)
                for (int y = fixedRect.Top; y <= fixedRect.Bottom; y++)
                    for (int x = fixedRect.Left; x <= fixedRect.Right; x++)
                        diff += Math.Abs(fixedImage[p][x, y] - image[p][x + dx, y + dy]);
            // Averages over all compared samples; a 100x80 rectangle over 3 planes divides the sum
            // by 24000.
            return (float)(diff / ((double)fixedRect.Width * fixedRect.Height * planeCount));
        }
    }
}
