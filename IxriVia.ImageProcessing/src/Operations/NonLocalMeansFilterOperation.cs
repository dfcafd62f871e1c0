using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Denoises a multi-plane bitmap with non-local means. nlmeans_ipol does the work; Sigma is the
    /// noise level and ProgressCallback receives percentages from 0 to 100.
    /// </summary>
    public class NonLocalMeansFilterOperation : BitmapOperation
    {
        public float Sigma = 15.0f;
        public Action<float> ProgressCallback;

        /// <summary>
        /// Filters one plane with 3x3 patches, a 21x21 search window and h = 0.4. Sigma is on the
        /// 0..255 scale of 8-bit pixels, while the planes hold 0..1.
        /// </summary>
        protected override unsafe void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            dstPlane.Fill(0);
            fixed (float* src = &srcPlane.Elements[0, 0], dst = &dstPlane.Elements[0, 0])
            {
                float* srcPtr = src, dstPtr = dst;
                nlmeans_ipol(1, 10, Sigma / 255, 0.4f, &srcPtr, &dstPtr, 1, srcPlane.Width, srcPlane.Height, ProgressCallback ?? (p => { }));
            }
        }

        #region Non-local means
        /// <summary>
        /// The LUT covers weight exponents 0..LUTMAX in steps of 1/LUTPRECISION, so it has 30 *
        /// 1000 = 30000 entries. exp(-30) is about 9e-14, so larger exponents count as weight 0.
        /// </summary>
        private const float LUTMAX = 30.0f;
        private const float LUTPRECISION = 1000.0f;
        /// <summary>
        /// Compares the patch around each pixel with the patch around every pixel in a search
        /// window of radius iDBloc and weights each by exp(-d/h²). It adds the weighted average
        /// patch into every pixel that patch covers, then divides each output pixel by its number
        /// of estimates. fpO planes are added into, so they must start at zero.
        /// </summary>
        private static unsafe void nlmeans_ipol(int iDWin, int iDBloc, float fSigma, float fFiltPar,
                                                float**   fpI,          // input image
                                                float**   fpO,          // output image
                                                int iChannels,
                                                int iWidth, 
                                                int iHeight, Action<float> progressCallback)
        {
            /*
                 Non-local means for single-frame images
                 Input/Ouput:
                 fpI       	: buffer for the input image to be denoised, one float plane per channel
                 fpO      	: buffer for the output, denoised, image, one float plane per channel
                 iChannels	: number of channels
                 iWidth		: image x-size
                 iHeight	: image y-size
                 Outputs	: none
                 Parameters:
                 iDWin 		: parameter "w"
                 iDBloc		: parameter "t"
                 fFiltPar	: parameter "h"
                 fSigma	: filter sigma
             */
            int iSize;
            int ihwloc, iwl, icwl;

            float fSigma2;
            float fH2;

            iSize = iWidth * iHeight;
                                                  // 
                                                  // Filter parameters
                                                  //
            ihwloc = (2 * iDWin + 1);                   // half window parameter
            // ihwloc is the row stride of the patch buffers (2*iDWin+1). With iDWin=1, iwl=9, and
            // with three channels icwl=27.
            iwl = ((2 * iDWin + 1) * (2 * iDWin + 1));  // local window size
            icwl = iChannels * iwl;
            
            fSigma2 = fSigma * fSigma;
            // fH2 = (h*sigma)² * icwl, which normalises the summed distance per sample. For h=0.4,
            // sigma=15 and icwl=27 it is 6² * 27 = 972. A zero sigma or h makes fH2 zero, so every
            // d/fH2 becomes infinite or NaN, every weight becomes 0, and pixels keep their input
            // values.
            fH2 = fFiltPar * fSigma;                   // filter coefficient
            fH2 *= fH2;
            fH2 *= icwl;
                                                        //
                                                        // Fill in the LUT for float-based
                                                        // calculations
                                                        //
            int LutSize = IntMath.Round(LUTMAX * LUTPRECISION);
            float[] fLut = new float[LutSize];

            {wxFillExpLut(fLut, LutSize);} //we always use float buffers

                                                    //
                                                    // Main loop
                                                    // Search for pixels in the search window that have patches similar to this pixel
                                                    // Weighted average
            int[] fpCount = new int[iSize];     // normalization "counter"
            int progress = 0;
            Parallel.For(0, iHeight, (y) =>
            {
                fixed(float* fLutP = fLut)  // we do the fixed here so that it's once per thread, not for every pixel
                {
                    // Patch accumulators are allocated per row so that parallel rows never share
                    // them. They are indexed by position in a full (2*iDWin+1)² patch.
                    float[][] p = new float[iChannels][];
                    for (int c=0; c< iChannels; c++)
                    {
                        p[c] = new float[iwl];
                    }
                    for (int x = 0; x < iWidth; x++)
                    {
                        // The patch radius shrinks near borders so the patch stays inside the
                        // image. At x=0 or y=0 tt is 0 and the patch is the single pixel.
                        int tt = Math.Min(iDWin, Math.Min(iWidth - 1 - x, Math.Min(iHeight - 1 - y, Math.Min(x, y))));
                        // The search window is clipped by tt so that every compared patch of
                        // radius tt also lies inside the image. It always contains (x,y) itself.
                        int imin = Math.Max(x - iDBloc, tt);
                        int jmin = Math.Max(y - iDBloc, tt);
                        int imax = Math.Min(x + iDBloc, iWidth - 1 - tt);
                        int jmax = Math.Min(y + iDBloc, iHeight - 1 - tt);

                        for (int c = 0; c < iChannels; c++)
                        {
                            Array.Clear(p[c], 0, iwl);        // set patch averages to zero
                        }
                        float nw = 0;				// Weight value
                        float max_weight = 0;		// Max weight
                        for (int j = jmin; j <= jmax; ++j)			// For pixel inside "win_y1->win_y2"...
                        {
                            for (int i = imin; i <= imax; ++i)
                            {
                                // The centre pixel would always get weight 1. It is skipped here
                                // and added later with the largest weight seen.
                                if ((i == x) && (j == y)) { continue; } // skip p

                                // Two noisy patches differ by about 2σ² per sample even when they
                                // match, so that amount is subtracted. Clamping at 0 gives such
                                // patches weight 1.
                                float d = fiL2FloatDist(fpI, fpI, x, y, i, j, tt, iChannels, iWidth, iWidth);
                                // Get the L2 distance between the 'sim path' and the pixel from 
                                // the search window
                                d = Math.Max(d - 2.0f * icwl * fSigma2, 0.0f);// This is used to speed-up the computation when many 
                                                                                  // pixels are identical
                                float w = wxSLUT(d / fH2, fLutP);		// Get exp(-fpDiffer/H^(2))=w

                                if (w > max_weight) { max_weight = w; }	// Update maximum weight
                                nw += w;				// Update normalisation value
                                for (int h = -tt; h <= tt; h++)
                                {
                                    // Patch row h is stored at row iDWin+h, so a smaller tt still
                                    // indexes within 0..iwl-1.
                                    int ind = (iDWin + h) * ihwloc + iDWin;
                                    int ei = (j + h) * iWidth + i;
                                    for (int k = -tt; k <= tt; k++)
                                    {
                                        int iwloc = ind + k;
                                        int ib = ei + k;
                                        for (int c = 0; c < iChannels; c++)
                                        {
                                            p[c][iwloc] += w * *(fpI[c] + ib);
                                        }
                                    }
                                }
                            }
                        }
                        // The pixel's own patch gets max_weight instead of the weight 1 it would
                        // get from itself.
                        for (int h = -tt; h <= tt; h++)
                        {
                            int ind = (iDWin + h) * ihwloc + iDWin;
                            int ei = (y + h) * iWidth + x;
                            for (int k = -tt; k <= tt; k++)
                            {
                                int iwloc = ind + k;
                                int ib = ei + k;
                                for (int c = 0; c < iChannels; c++)
                                {
                                    p[c][iwloc] += max_weight * *(fpI[c] + ib);
                                }
                            }
                        }
                        nw += max_weight;
                        // If every weight is 0 (for example iDBloc=0, or only dissimilar
                        // neighbours), nothing is written. The pixel then keeps its input value
                        // unless another patch covers it.
                        if (nw > fTiny)
                        {
                            // Patches of neighbouring rows, which run on other threads, add into
                            // the same pixels, so the sums and counts are updated under a lock.
                            lock (fpCount)
                            {
                                for (int h = -tt; h <= tt; h++)
                                {
                                    int ind = (iDWin + h) * ihwloc + iDWin;
                                    int ei = (y + h) * iWidth + x;
                                    for (int k = -tt; k <= tt; k++)
                                    {
                                        int iwloc = ind + k;
                                        int ib = ei + k;
                                        // Counts the estimates added to each pixel; the final pass
                                        // divides by this count.
                                        fpCount[ib]++;

                                        for (int c = 0; c < iChannels; c++)
                                        {
                                            float* outPtr = fpO[c] + ib;
                                            *outPtr += p[c][iwloc] / nw;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Rows finish in any order, so progress counts finished rows rather than using y.
                Interlocked.Increment(ref progress);
                progressCallback.Invoke(progress * 100.0f / iHeight);
            });
            // Averages the overlapping patch estimates. Pixels that no estimate reached keep the
            // input value.
            for (int ind = 0; ind < iSize; ind++)
            {
                if (fpCount[ind] > 0)
                {
                    for (int c = 0; c < iChannels; c++)
                    {
                        float* outPtr = fpO[c] + ind;
                        *outPtr = *outPtr / fpCount[ind];
                    }
                }
                else
                {
                    for (int c = 0; c < iChannels; c++)
                    {
                        *(fpO[c] + ind) = *(fpI[c] + ind);
                    }
                }
            }
        }
        /// <summary>
        /// lut[i] = exp(-i/1000); for example lut[500] = exp(-0.5) ≈ 0.607.
        /// </summary>
        private static void wxFillExpLut(float[] lut, int size)
        {
            for (int i = 0; i < size; ++i)
                lut[i] = (float)Math.Exp(-i / LUTPRECISION);
        }
        /// <summary>
        /// Interpolates exp(-dif) linearly between LUT entries. dif &gt;= 29 returns 0, which keeps
        /// lut[i+1] inside the table; NaN also returns 0 because the comparison fails.
        /// </summary>
        private static unsafe float wxSLUT(float dif, float* lut)
        {
            if (!(dif < LUTMAX - 1))     // -1 as we need i+1 sometimes
            {
                return 0.0f;
            }
            else
            {
                // For example, dif=0.5004 gives i=500 and a blend of 0.4 of the way from lut[500]
                // to lut[501].
                int i = (int)Math.Floor(dif * LUTPRECISION);
                float y1 = lut[i];
                float y2 = lut[i + 1];
                return y1 + (y2 - y1) * (dif * LUTPRECISION - i);
            }
        }
        private const float fTiny = 0.00000001f;
        //----------------------------------------------------------------------------
        //	Computes distance between patches u0 and u1 
        //	(float precision)
        //	
        //	Inputs:
        //	u0, u1		: both monochannel images
        //	i0, j0		: pixel of the 1st image
        //	i1, j1		: pixel of the 2nd image
        //	radius		: size of the patches
        //	width0, 	: for indexing
        //	width1				
        //
        //	Outputs:
        //	the distance value
        //	
        //	if i0,j0 is the current (reconstructed) coordinates and
        //			   i1,j1 is the similar block in a search window
        //			   "Distance" only takes into consideration pixels in the attenuation window  
        //----------------------------------------------------------------------------
        private static unsafe float fiL2FloatDist(float* u0, float* u1,
                                                  int i0, int j0, int i1, int j1,
                                                  int radius, int width0, int width1)
        {
            float d, dist = 0.0f;
            float* p0, p1;
            int i, j, jj;

            // Sums squared differences over (2*radius+1)² pixels with no bounds checks, so the
            // caller must keep both patches inside the image.
            for (j = -radius; j <= radius; ++j)
            {
                jj = (j0 + j) * width0 + i0 - radius;
                p0 = u0 + jj;
                jj = (j1 + j) * width1 + i1 - radius;
                p1 = u1 + jj;
                for (i = -radius; i <= radius; ++i)
                {
                    d = *p0 - *p1;
                    dist += d * d;
                    ++p0;
                    ++p1;
                }
            }
            return dist;
        }
        //----------------------------------------------------------------------------
        //	Computes distance between patches u0 and u1 
        //	(float precision)
        //	
        //	Inputs:
        //	u0, u1		: multichannel images
        //	i0, j0		: pixel of the 1st image
        //	i1, j1		: pixel of the 2nd image
        //	radius		: size of the patches
        //	channels	: number of channels
        //	width0, 	: for indexing
        //	width1		
        //	
        //	Outputs:
        //	the distance value
        //	
        //	if i0,j0 is the current (reconstructed) coordinates and
        //			   i1,j1 is the similar block in a search window
        //			   "Distance" only takes into consideration pixels in the attenuation window  
        //----------------------------------------------------------------------------
        private static unsafe float fiL2FloatDist(float** u0, float** u1,
                                                  int i0, int j0, int i1, int j1,
                                                  int radius, int channels,
                                                  int width0, int width1)
        {
            float dist = 0.0f;
            // Sums over channels, so the distance grows with the channel count; icwl in fH2
            // accounts for this.
            for (int channel = 0; channel < channels; ++channel)
            {
                dist += fiL2FloatDist(u0[channel], u1[channel],
                                     i0, j0, i1, j1, radius, width0, width1);
            }

            return dist;
        }
        #endregion
    }
}
