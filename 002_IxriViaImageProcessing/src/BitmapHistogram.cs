namespace IxriVia.ImageProcessing {
    public partial class BitmapHistogram {
        /// <summary>
        /// Bin count is fixed by the constructor; Zero clears counts but never resizes.
        /// </summary>
        public int NBins { get { return Bins.Length; } }

        public int[] Bins;

        public BitmapHistogram(int nBins) {
            Bins = new int[nBins];
        }

        public void Zero() {
            int nBins = NBins;
            for (int i = 0; i < nBins; i++) Bins[i] = 0;
        }

        public void Add(PlanarBitmap bitmap) {
            for (int c = 0; c < bitmap.PlaneCount; c++) Add(bitmap.Planes[c]);
        }

        /// <summary>
        /// Returns the first bin holding the highest count, and 0 when every bin is empty.
        /// </summary>
        public int IndexOfMax() {
            int maxi = 0; int max = 0; int nBins = NBins;
            for (int i = 0; i < nBins; i++) if (Bins[i] > max) {
                max = Bins[i];
                maxi = i;
            }
            return maxi;
        }

        public void Add(BitmapPlane plane) {
            throw new System.NotImplementedException("stub");
        }
    }
}
