using System.Threading.Tasks;
using System.Linq;
using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Base class for basic operations on image planes, which perform parallelized global operations 
    /// across and between all planes in an input image as they are sent to the output image. 
    /// This class is intended to be abstract, with derived classes performing element- or primitive-specific operations such
    /// as convolution or gamma correction of prmitive value types.
    /// 
    /// Derived type with a specific operation should override ApplyToPlane to implement a processing method.
    /// 
    /// </summary>
    public abstract class BitmapOperation
    {
        /// <summary>
        /// Source bitmap for the operation...
        /// </summary>
        public PlanarBitmap SrcBitmap;

        /// <summary>
        /// ... and the destination bitmap for the result.
        /// </summary>
        public PlanarBitmap DstBitmap;

        /// <summary>
        /// Usually called to reset operation state prior to execution using Apply().
        /// </summary>
        public virtual void SourceChanged()
        {

        }

        /// <summary>
        /// Resolves the source bitmap.
        /// </summary>
        /// <returns></returns>
        protected PlanarBitmap GetSource()
        {
            // With no source set, the operation reads from the destination bitmap.
            return SrcBitmap ?? DstBitmap;
        }

        /// <summary>
        /// Override this method to implement per-primitive operations on planes. 
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        protected virtual void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Override this method to implement per-primitive operations on planes. 
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        protected virtual void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane, int planeIndex)
        {
            // Default behaviour ignores the index; override this overload when a plane needs
            // per-index handling.
            ApplyToPlane(srcPlane, dstPlane);
        }

        /// <summary>
        /// This method is a general parallelized entry point for operations 
        /// that only work on a plane-by-plane basis without inter-plane dependency, 
        /// and that output the result to another image.
        /// </summary>
        public virtual void Apply()
        {
            // With no source, the destination's content moves into a temporary source, so New can
            // rebuild the destination without losing the input.
            bool temporarySource = SrcBitmap == null;
            if (temporarySource)
            {
                SrcBitmap = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma);
                SrcBitmap.TakeOver(DstBitmap);
            }

            try
            {
                DstBitmap.New(SrcBitmap.Planes.Count(), SrcBitmap.Gamma);
                int planeCount = SrcBitmap.Planes.Length;

                // Planes run in parallel, so ApplyToPlane must not touch any plane other than its
                // own pair.
                Parallel.For(0, planeCount, (i) =>
                {
                    ApplyToPlane(SrcBitmap.Planes[i], DstBitmap.Planes[i], i);
                });
            }
            finally
            {
                // The reset happens even if a plane throws, so the next Apply again treats
                // DstBitmap as the source.
                if (temporarySource) SrcBitmap = null;
            }
        }
    }

    public abstract class InPlaceBitmapOperation : BitmapOperation
    {
        public override void Apply()
        {
            // The source is assigned into the destination first. Each plane is then both input and
            // output, so derived ApplyToPlane code must tolerate srcPlane == dstPlane.
            if (SrcBitmap != null) DstBitmap.Assign(SrcBitmap);
            Parallel.For(0, DstBitmap.PlaneCount, (i) =>
            {
                ApplyToPlane(DstBitmap.Planes[i], DstBitmap.Planes[i], i);
            });
        }

    }

        public abstract class BitmapFlexOperation : BitmapOperation
    {
        public override void Apply()
        {
            // The source is resolved through GetSource, with no temporary copy, unlike the base
            // Apply.
            PlanarBitmap src = GetSource();
            DstBitmap.New(src.Planes.Count(), src.Gamma);
            int planeCount = src.PlaneCount;
            Parallel.For(0, planeCount, (i) =>
            {
                ApplyToPlane(src.Planes[i], DstBitmap.Planes[i], i);
            });
        }
    }
}
