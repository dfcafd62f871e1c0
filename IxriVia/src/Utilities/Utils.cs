/*
 * Keeps one shared stopwatch timer and a generic swap. Tic starts the timer, and Toc, TocText or
 * ShowToc read the elapsed milliseconds and then clear it.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace IxriVia.Utilities
{
    public static class Utils
    {
        private static Stopwatch _stopwatch;

        public static void Swap<T>(ref T lhs, ref T rhs)
        {
            var temp = lhs;
            lhs = rhs;
            rhs = temp;
        }

        public static void Tic()
        {
            _stopwatch = new Stopwatch();
            _stopwatch.Start();
        }

        public static Int64 Toc()
        {
            var toc = _stopwatch.ElapsedMilliseconds;
            // Because the field is cleared here, each Toc needs its own preceding Tic; a second
            // Toc would dereference null.
            _stopwatch = null;
            return toc;
        }

        public static String TocText()
        {
            return Toc() + " ms";
        }

        public static void ShowToc()
        {
            MessageBox.Show(TocText(), "Elapsed time");
        }
    }
}
