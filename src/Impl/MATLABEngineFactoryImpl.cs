/*
 * Implements the factory on top of CppEngineApi. A static lock and two static flags track one
 * native client session per process: the first constructor starts it, and TerminateEngineClient
 * ends it at most once. Every start, find and connect first checks the terminated flag. Start and
 * connect turn a native error flag into MATLABNotAvailableException and wrap a successful handle
 * in MATLABEngineImpl with the shared array factory. The async forms check termination and the
 * token up front, then run the matching blocking method through AsyncHelpers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MATLAB.Exceptions;
using MathWorks.MATLAB.Types;
using MathWorks.MATLAB.Types.SafeHandles;

namespace MathWorks.MATLAB.Engine.Impl
{
    internal class MATLABEngineFactoryImpl : MATLABEngineFactory
    {
        readonly MATLABArrayFactory _arrayFactory;
        static readonly object _sessionLock = new object();
        /// <summary>
        /// These flags are static, so session state is shared by all instances, including ones
        /// built by racing calls to MATLABEngineFactory.Default.
        /// </summary>
        static bool _sessionStarted = false;
        static bool _sessionTerminated = false;

        public MATLABEngineFactoryImpl() :
            this(MATLABArrayFactory.Default)
        { }

        public MATLABEngineFactoryImpl(MATLABArrayFactory arrayFactory) 
        {
            _arrayFactory = arrayFactory;
                
            lock (_sessionLock) 
            {
                if (!_sessionStarted)
                {
                    // The client language is reported before the session is created. Both steps
                    // run only for the first instance, under the lock.
                    CppEngineApi.SetClientLanguage();
                    CppEngineApi.CreateSession();
                    _sessionStarted = true;
                }
            }
        }

        private void ThrowOnErrFlag(bool errFlag)
        {
            if (errFlag)
            {
                throw MATLABNotAvailableException.FromErrorFlag();
            }
        }

        private void ThrowIfTerminated() 
        {
            // Reads the static flag without taking the lock.
            if (_sessionTerminated) 
            {
                throw MATLABNotAvailableException.FromTerminatedSession();
            }
        }
         
        public override void TerminateEngineClient()
        {
            lock (_sessionLock) 
            {
                // If no session was started, termination is skipped and the flag stays false. A
                // second call finds the flag already set and does nothing.
                if (_sessionStarted)
                {
                    if (!_sessionTerminated)
                    {
                        CppEngineApi.TerminateSession();
                        _sessionTerminated = true;
                    }
                }
            }
        }

        public override MATLABEngine StartMATLAB(string[] options)
        {
            ThrowIfTerminated();
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            var matlabHandle = CppEngineApi.CreateOutOfProcessMatlab(options, out bool errFlag);
            ThrowOnErrFlag(errFlag);

            return new MATLABEngineImpl(_arrayFactory, matlabHandle);
        }

        public override string[] FindMATLAB()
        {
            ThrowIfTerminated();
            return CppEngineApi.FindSharedMatlab();
        }

        public override MATLABEngine ConnectMATLAB()
        {
            ThrowIfTerminated();

            var names = FindMATLAB();

            MatlabHandle matlabHandle;
            bool errFlag;
            if (names.Length == 0)
            {
                // No shared session exists, so a new process is launched with these options
                // instead of failing.
                matlabHandle = CppEngineApi.CreateOutOfProcessMatlab(new string[] { "-r", "matlab.engine.shareEngine" }, out errFlag);
            }
            else
            {
                // With several sessions, the first name in the order the native lookup returned is
                // chosen.
                matlabHandle = CppEngineApi.AttachSharedMatlab(names[0], out errFlag);
             
            }
            ThrowOnErrFlag(errFlag);
            return new MATLABEngineImpl(_arrayFactory, matlabHandle);
        }

        public override MATLABEngine ConnectMATLAB(string name)
        {
            ThrowIfTerminated();
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            var names = FindMATLAB();
            for (int i = 0; i < names.Length; i++)
            {
                // Uses ordinal, case-sensitive equality. The lookup confirms the name exists
                // before attaching, so an unknown name throws FromMatlabNotFound without reaching
                // the native attach.
                if (names[i] == name)
                {
                    var matlabHandle = CppEngineApi.AttachSharedMatlab(name, out bool errFlag);
                    ThrowOnErrFlag(errFlag);

                    return new MATLABEngineImpl(_arrayFactory, matlabHandle);
                }
            }
            throw MATLABNotAvailableException.FromMatlabNotFound(name, names);
        }
        
        public override async Task<MATLABEngine> StartMATLABAsync(string[] options, CancellationToken cancelToken)
        { 
            ThrowIfTerminated();
            cancelToken.ThrowIfCancellationRequested();

            if (options == null)
                throw new ArgumentNullException(nameof(options));

            Func<MATLABEngine> fcn = () =>  
            {
                return StartMATLAB(options);
            };

            // The blocking start runs inside MakeAsyncInternal, and WithInterruptInternal receives
            // the token. ConfigureAwait(false) keeps the continuation off the caller's
            // synchronization context.
            return await AsyncHelpers.WithInterruptInternal(AsyncHelpers.MakeAsyncInternal(fcn), cancelToken)
                .ConfigureAwait(false);
        }

        public override async Task<string[]> FindMATLABAsync(CancellationToken cancelToken)
        {
            ThrowIfTerminated();
            cancelToken.ThrowIfCancellationRequested();
            
            Func<string[]> fcn = () =>  
            {
                return FindMATLAB();
            };

            // The token isn't passed on, so only the check above observes it.
            return await AsyncHelpers.MakeAsyncInternal(fcn).ConfigureAwait(false);
        }

        public override async Task<MATLABEngine> ConnectMATLABAsync(CancellationToken cancelToken)
        {
            ThrowIfTerminated();
            cancelToken.ThrowIfCancellationRequested();

            Func<MATLABEngine> fcn = () =>  
            {
                return ConnectMATLAB();
            };
            
            return await AsyncHelpers.WithInterruptInternal(AsyncHelpers.MakeAsyncInternal(fcn), cancelToken)
                .ConfigureAwait(false);

        }

        public override async Task<MATLABEngine> ConnectMATLABAsync(string name, 
            CancellationToken cancelToken)
        {
            ThrowIfTerminated();
            cancelToken.ThrowIfCancellationRequested();
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            Func<MATLABEngine> fcn = () =>  
            {
                return ConnectMATLAB(name);
            };

            return await AsyncHelpers.WithInterruptInternal(AsyncHelpers.MakeAsyncInternal(fcn), cancelToken)
                .ConfigureAwait(false);
        }
    }
}
