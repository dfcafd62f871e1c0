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

        /// <summary>
        /// Counts each pixel in the bin nearest to value * (NBins - 1), so 0..1 spans all bins;
        /// values outside land in the first or last bin.
        /// </summary>
        public void Add(BitmapPlane plane) {
            int lastBin = NBins - 1;
            foreach (float value in plane) {
                int bin = (int)(value * lastBin + 0.5f);
                Bins[bin < 0 ? 0 : (bin > lastBin ? lastBin : bin)]++;
            }
        }
    }
}
