/*
 * Runs loops with the same signatures as Parallel.For, but sequentially on the calling thread in
 * ascending index order.
 */
using System;
using System.Threading.Tasks;

namespace IxriVia.Utilities
{
    public class NonParallel
    {
        public static ParallelLoopResult For<TLocal>(int fromInclusive, int toExclusive, Func<TLocal> localInit, Func<int, ParallelLoopState, TLocal, TLocal> body, Action<TLocal> localFinally)
        {            
            // One local value is threaded through every iteration and then passed once to
            // localFinally; body receives null as the loop state.
            TLocal local = localInit();
            for (int i = fromInclusive; i < toExclusive; i++ )
                local = body(i, null, local);
            localFinally(local);
            return new ParallelLoopResult();
        }

        public static ParallelLoopResult For(int fromInclusive, int toExclusive, Action<int> body)
        {
            for (int i = fromInclusive; i < toExclusive; i++)
                body(i);
            return new ParallelLoopResult();
        }
    }
}
