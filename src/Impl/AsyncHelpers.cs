/*
 * Runs blocking engine work on the thread pool, and lets a token end the wait for it early.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MathWorks.MATLAB.Engine.Impl
{
    internal static class AsyncHelpers
    {
        internal static Task<T> MakeAsyncInternal<T>(Func<T> fcn)
        {
            return Task.Run(fcn);
        }

        // The work itself goes on; only the wait for it ends as cancelled.
        internal static Task<T> WithInterruptInternal<T>(Task<T> task, CancellationToken cancelToken)
        {
            return task.WaitAsync(cancelToken);
        }
    }
}
