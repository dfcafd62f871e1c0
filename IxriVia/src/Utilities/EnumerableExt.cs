/*
 * Extension helpers over sequences: find the position of the first matching element, and compute
 * variance or standard deviation by streaming every element once through a VarianceUpdater, then
 * reading the result from it.
 */
namespace IxriVia.Utilities
{
    using System;
    using System.Collections.Generic;

    using IxriVia.Mathematics;

    public static class EnumerableExt
    {
        /// <summary>
        /// Returns the zero-based position of the first match and stops enumerating there; for
        /// example, x &gt; 5 over {3, 7, 9} returns 1 without reading 9.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            var i = 0;
            foreach (var item in items)
            {
                if (predicate(item))
                {
                    return i;
                }

                i++;
            }

            // Reached when nothing matched, including for an empty sequence, so callers must check
            // for -1 before indexing.
            return -1;
        }

        // This is a one-pass variance calculation
        public static double Variance(this IEnumerable<double> items)
        {
            var varianceUpdater = new VarianceUpdater();

            foreach (var item in items)
            {
                varianceUpdater.Add(item);
            }

            return varianceUpdater.Variance();
        }

        // This is a one-pass variance calculation
        public static double Variance(this IEnumerable<float> items)
        {
            var varianceUpdater = new VarianceUpdater();

            foreach (var item in items)
            {
                varianceUpdater.Add(item);
            }

            return varianceUpdater.Variance();
        }

        /// <summary>
        /// Builds its own updater, so calling both Variance and StdDev enumerates the sequence
        /// twice.
        /// </summary>
        public static double StdDev(this IEnumerable<double> items)
        {
            var varianceUpdater = new VarianceUpdater();

            foreach (var item in items)
            {
                varianceUpdater.Add(item);
            }

            return varianceUpdater.StdDev();
        }

        public static double StdDev(this IEnumerable<float> items)
        {
            var varianceUpdater = new VarianceUpdater();

            foreach (var item in items)
            {
                varianceUpdater.Add(item);
            }

            return varianceUpdater.StdDev();
        }
    }
}
