using System;

namespace IxriVia.ImageProcessing
{
    /// <summary>
    /// Pool of reusable BitmapPlane buffers. Candidate planes stay with their owner but may be
    /// reclaimed through their callback when the pool needs memory.
    /// </summary>
    public class BitmapPlanePool
    {
        public BitmapPlanePool() { }

        public BitmapPlane Get(int width, int height)
        {
            throw new NotImplementedException("stub");
        }

        public BitmapPlane Get(BitmapPlane sizeLike)
        {
            throw new NotImplementedException("stub");
        }

        public PlanarBitmap Get(PlanarBitmap sizeLike)
        {
            throw new NotImplementedException("stub");
        }

        public BitmapPlane Clone(BitmapPlane source)
        {
            throw new NotImplementedException("stub");
        }

        public void Put(BitmapPlane plane)
        {
            throw new NotImplementedException("stub");
        }

        public void Put(ref BitmapPlane plane)
        {
            throw new NotImplementedException("stub");
        }

        public void Put(ref PlanarBitmap bitmap)
        {
            throw new NotImplementedException("stub");
        }

        public void PutCandidate(BitmapPlane plane, Action reclaim)
        {
            throw new NotImplementedException("stub");
        }

        public void RemoveCandidate(BitmapPlane plane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
