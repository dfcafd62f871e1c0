using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxriVia.Threading.Tasks
{
    public class ProcessTask<TResult>
    {
        private Thread _thread;
        private TResult _result;
        private Exception _exception;

        public ProcessTask<TResult> StartNew(Func<TResult> func)
        {
            _thread = new Thread(() => { try { _result = func(); } catch (Exception e) { _exception = e; } });
            _thread.Start();
            return this;
        }

        public TResult Result
        {
            get
            {
                // Join waits for the thread; an exception thrown in func is kept and thrown here.
                _thread.Join();
                if (_exception != null)
                    throw _exception;
                return _result;
            }
        }
    }
    
    public static class Task<TResult>
    {
        /// <summary>
        /// Each access returns a new instance, so Factory.StartNew(...) can be chained.
        /// </summary>
        public static ProcessTask<TResult> Factory { get { return new ProcessTask<TResult>(); } }

    }
    
    public class ParallelLoopState
    {
        
    }

    /// <summary>
    /// Parallel executionss
    /// </summary>
    public class MyParallel
    {
        /// <summary>
        /// Executes parallel-driven "for" loop with local data.
        /// </summary>
        /// <typeparam name="TLocal">Local data type.</typeparam>
        /// <param name="fromInclusive">Inclusive lower bound</param>
        /// <param name="toExclusive">Exclusive upper bound</param>
        /// <param name="localInit">Local data initializer</param>
        /// <param name="body">Loop body one step</param>
        /// <param name="localFinally">Local data finalizer</param>
        public static ParallelLoopResult For<TLocal>(int fromInclusive, int toExclusive, Func<TLocal> localInit, Func<int, ParallelLoopState, TLocal, TLocal> body, Action<TLocal> localFinally)
        {
            int count = toExclusive - fromInclusive;
            if (count <= 0)
                return new ParallelLoopResult();
            // No more workers than iterations; e.g. with 3 iterations on 8 cores, 3 workers.
            Action[] tasks = new Action[Math.Min(Environment.ProcessorCount, count)];
            int stepsPerThread = count / tasks.Length;
            for (int i = 0; i < tasks.Length; i++)
            {
                int threadNum = i;
                tasks[i] = delegate()
                {
                    // Each worker has its own local value, and localFinally runs once per worker,
                    // possibly at the same time on different threads.
                    TLocal local = localInit();
                    int localFrom = fromInclusive + threadNum * stepsPerThread;
                    // The last worker takes the remainder; for 10 iterations on 4 workers: 2, 2,
                    // 2, 4.
                    int localTo = threadNum != tasks.Length - 1 ? localFrom + stepsPerThread : toExclusive;
                    for (int step = localFrom; step < localTo; step++)
                        local = body(step, null, local);
                    localFinally(local);
                };
            }
            Invoke(tasks);
            return new ParallelLoopResult();
        }

        /// <summary>
        /// Executes a parallel-driven "for" loop.
        /// </summary>
        /// <param name="fromInclusive">Inclusive lower bound</param>
        /// <param name="toExclusive">Exclusive upper bound</param>
        /// <param name="body">Loop body one step</param>
        public static ParallelLoopResult For(int fromInclusive, int toExclusive, Action<int> body)
        {
            return For(fromInclusive, toExclusive,
                () => 0,
                (i, s, v) => { body(i); return v; },
                (v) => { });
        }

        /// <summary>
        /// Attempts to execute the provided actions simultaneously, potentially using multiple threads.
        /// </summary>
        public static void Invoke(params Action[] actions)
        {
            if (actions.Length == 0)
                return;
            
            Thread[] threads = new Thread[actions.Length];
            Exception invokeException = null;
            // actions[0] runs on the calling thread; the others each get a new thread, which keeps
            // its exception for the caller.
            for (int i = 1; i < threads.Length; i++)
            {
                int threadNum = i;
                threads[i] = new Thread(delegate() { try { actions[threadNum](); } catch (Exception e) { invokeException = e; } });
                threads[i].Start();
            }
            try
            {
                // If this throws, the finally block still waits for all other threads before the
                // exception propagates.
                actions[0]();
            }
            finally
            {
                for (int i = 1; i < threads.Length; i++)
                {
                    try
                    {
                        // Join does not rethrow exceptions from worker threads; the thread keeps
                        // them in invokeException, thrown after all threads end.
                        threads[i].Join();
                    }
                    catch (Exception e)
                    {
                        invokeException = e;
                    }                    
                }
            }
            if (invokeException != null)
                throw invokeException;
        }
    }
}
