/*
 * Counts one byte per pixel (plane 0..3) over an inclusive ROI into 256 bins and gives their mean.
 * Each Calc replaces Stat and Count, Mean needs a prior Calc, and an empty region yields 0 / 0,
 * which is NaN.
 */
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing {
    public class Histogram8 {
        public int[] Stat { get; private set; }
        public int Count { get; private set; }

        public unsafe void Calc(LinearBitmap32 image, ROI roi, int plane) {
            Stat = new int[256]; Count = 0;
            fixed (int* pArgb = image.Map)
                for (int y = roi.Top; y <= roi.Bottom; y++) {
                    byte* p = (byte*)&pArgb[y*image.Width];
                    p += plane;
                    for (int x = roi.Left; x <= roi.Right; x++) {
                        Stat[p[x * 4]]++;
                        Count++;
                    }
                }
        }

        public float Mean() {
            long sum = 0;
            for (int i = 0; i < 256; i++) sum += (long)i * Stat[i];
            return sum / (float)Count;
        }
    }
}
