using System;
using System.Collections.Generic;

namespace IxriVia.ImageProcessing
{
    /// <summary>
    /// Keeps planes that are no longer used so that later requests of the same size reuse their
    /// buffers. Owners may also offer cached planes as candidates: when no free plane fits, the
    /// pool calls the candidate's reclaim action, which is expected to Put the plane back (and
    /// forget it), and hands it out. All members may be called from several threads.
    /// </summary>
    public class BitmapPlanePool
    {
        private readonly object _sync = new object();
        private readonly List<BitmapPlane> _free = new List<BitmapPlane>();
        private readonly List<KeyValuePair<BitmapPlane, Action>> _candidates = new List<KeyValuePair<BitmapPlane, Action>>();

        /// <summary>
        /// A plane of the given size; its contents are undefined.
        /// </summary>
        public BitmapPlane Get(int width, int height)
        {
            while (true)
            {
                Action reclaim;
                lock (_sync)
                {
                    int i = _free.FindIndex(p => p.Width == width && p.Height == height);
                    if (i >= 0)
                    {
                        var plane = _free[i];
                        _free.RemoveAt(i);
                        return plane;
                    }
                    i = _candidates.FindIndex(c => c.Key.Width == width && c.Key.Height == height);
                    if (i < 0) break;
                    reclaim = _candidates[i].Value;
                    _candidates.RemoveAt(i);
                }
                // Called outside the lock, as the action calls back into the pool.
                reclaim();
            }
            return new BitmapPlane(width, height);
        }

        public BitmapPlane Get(BitmapPlane sizeLike)
        {
            return Get(sizeLike.Width, sizeLike.Height);
        }

        /// <summary>
        /// A bitmap with the plane count, plane sizes and gamma of sizeLike; contents undefined.
        /// </summary>
        public PlanarBitmap Get(PlanarBitmap sizeLike)
        {
            var result = new PlanarBitmap(sizeLike.PlaneCount, sizeLike.Gamma);
            for (int p = 0; p < sizeLike.PlaneCount; p++) result[p] = Get(sizeLike[p]);
            return result;
        }

        public BitmapPlane Clone(BitmapPlane source)
        {
            var result = Get(source);
            result.Assign(source);
            return result;
        }

        /// <summary>
        /// Returns the plane for reuse; it stops being a candidate. Null is ignored.
        /// </summary>
        public void Put(BitmapPlane plane)
        {
            if (plane == null) return;
            lock (_sync)
            {
                _candidates.RemoveAll(c => c.Key == plane);
                if (!_free.Contains(plane)) _free.Add(plane);
            }
        }

        public void Put(ref BitmapPlane plane)
        {
            Put(plane);
            plane = null;
        }

        public void Put(ref PlanarBitmap bitmap)
        {
            if (bitmap != null)
                foreach (var plane in bitmap.Planes) Put(plane);
            bitmap = null;
        }

        /// <summary>
        /// Offers a plane that its owner still caches; reclaim must Put it back when called.
        /// </summary>
        public void PutCandidate(BitmapPlane plane, Action reclaim)
        {
            if (plane == null) return;
            lock (_sync)
            {
                _candidates.RemoveAll(c => c.Key == plane);
                _candidates.Add(new KeyValuePair<BitmapPlane, Action>(plane, reclaim));
            }
        }

        /// <summary>
        /// Withdraws an offer before the owner uses the plane again. Null is ignored.
        /// </summary>
        public void RemoveCandidate(BitmapPlane plane)
        {
            if (plane == null) return;
            lock (_sync)
                _candidates.RemoveAll(c => c.Key == plane);
        }
    }
}
