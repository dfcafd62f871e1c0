/*
 * Runs an integer range in parallel with a cap on the number of workers. The range is cut into
 * contiguous chunks, and each chunk runs on one delegate that threads its own local value through
 * every call of the body and then hands it to localFinally. Parallel.Invoke returns only when all
 * chunks are done.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IxriVia.Threading.Tasks
{
    public class LimitParallel
    {
        public static void For<TLocal>(int fromInclusive, int toExclusive, Func<TLocal> localInit,
                                      Func<int, ParallelLoopState, TLocal, TLocal> body,
                                      Action<TLocal> localFinally, int maxThreads = 0)
        {
            int length = toExclusive - fromInclusive;
            if (length <= 0) return;
            if (maxThreads < 1) maxThreads = System.Environment.ProcessorCount;

            // With 0..10 and maxThreads 4 there are 4 chunks of 10 / 4 = 2 steps: [0,2), [2,4),
            // [4,6), and the last one takes the remainder as [6,10).
            Action[] tasks = new Action[System.Math.Min(maxThreads, length)];
            int stepsPerThread = length / tasks.Length;
            for (int i = 0; i < tasks.Length; i++)
            {
                // Each delegate must capture its own copy of the index; otherwise every delegate
                // would see the final value of i.
                int threadNum = i;
                tasks[i] = delegate
                {
                    TLocal local = localInit();
                    int start = fromInclusive + threadNum * stepsPerThread;
                    int end = threadNum == tasks.Length - 1 ? toExclusive : start + stepsPerThread;
                    for (int index = start; index < end; index++)
                        local = body(index, null, local);
                    localFinally(local);
                };
            }
            System.Threading.Tasks.Parallel.Invoke(tasks);
        }

        public static void For(int fromInclusive, int toExclusive, Action<int> body, int maxThreads = 0)
        {
            For(fromInclusive, toExclusive, () => 0, (i, s, v) => { body(i); return v; }, v => { }, maxThreads);
        }
    }
}
