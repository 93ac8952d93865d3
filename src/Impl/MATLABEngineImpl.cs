/*
 * Binds one engine instance to one native MATLAB handle: function calls pass that handle, the
 * streams, the arguments and the token to CppEngineApi.FevalWithCompletion, and disposal passes
 * the handle to the native terminate call at most once.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MATLAB.Types;
using MathWorks.MATLAB.Types.SafeHandles;

namespace MathWorks.MATLAB.Engine.Impl
{
    internal class MATLABEngineImpl : MATLABEngine
    {
        private bool _disposed;
        private readonly MatlabHandle _matlab;


        public MATLABEngineImpl(MatlabHandle matlab) :
            this(MATLABArrayFactory.Default, matlab)
        {
        }

        public MATLABEngineImpl(MATLABArrayFactory arrayFactory, MatlabHandle matlab) : base(arrayFactory)
        {
            _matlab = matlab;
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // A handle whose Pointer is zero (UInt64.MinValue) is not sent to the native terminate
            // call. The disposed flag is set either way, so repeat calls return early.
            if (_matlab.Pointer != UInt64.MinValue)
            {
                CppEngineApi.TerminateOutOfProcessMatlab(_matlab);
            }
            _disposed = true;
            base.Dispose(disposing);
        }

        internal override Task<ArrayImplHandle[]> InvokeFunctionAsync(string functionName, 
            int outputCount, TextWriter outputStream, TextWriter errorStream, 
            ArrayImplHandle[] args, CancellationToken cancelToken)
        {
            return CppEngineApi.FevalWithCompletion(_matlab,
                functionName,
                outputCount,
                outputStream, errorStream,
                args, 
                cancelToken);
        }
    }
}
