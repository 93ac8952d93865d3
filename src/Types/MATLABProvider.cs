/*
 * Base of every engine: turns .NET arguments into native arrays, hands them to the engine's
 * InvokeFunctionAsync and turns the results back into .NET values. The arrays made for a call are
 * released when it ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MATLAB.Types.SafeHandles;

namespace MathWorks.MATLAB.Types
{
    public abstract class MATLABProvider : IDisposable
    {
        private readonly MATLABArrayFactory _arrayFactory;

        internal MATLABProvider(MATLABArrayFactory arrayFactory)
        {
            _arrayFactory = arrayFactory;
        }

        internal abstract Task<ArrayImplHandle[]> InvokeFunctionAsync(string functionName,
            int outputCount, TextWriter outputStream, TextWriter errorStream,
            ArrayImplHandle[] args, CancellationToken cancelToken);

        /// <summary>
        /// Calls a function with no outputs, writing its text to the console, and blocks until it
        /// ends. A failure in the session is thrown as MATLABExecutionException.
        /// </summary>
        public void Feval(string functionName, params object[] args)
        {
            FevalAsync(functionName, 0, Console.Out, Console.Error, CancellationToken.None, args)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Calls a function for outputCount results. Its text goes to outputStream and
        /// errorStream (a null writer drops it), and the token cancels the running call.
        /// </summary>
        public async Task<object[]> FevalAsync(string functionName, int outputCount,
            TextWriter outputStream, TextWriter errorStream, CancellationToken cancelToken,
            params object[] args)
        {
            var arrays = args.Select(_arrayFactory.CreateArray).ToArray();
            try
            {
                var results = await InvokeFunctionAsync(functionName, outputCount, outputStream,
                    errorStream, arrays, cancelToken).ConfigureAwait(false);
                return results.Select(r =>
                {
                    using (r)
                    {
                        return _arrayFactory.ToValue(r);
                    }
                }).ToArray();
            }
            finally
            {
                foreach (var a in arrays)
                {
                    a.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
