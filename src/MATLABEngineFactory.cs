/*
 * Keeps one lazily created, process-wide factory and declares what every engine factory must
 * provide: start, find and connect, each in blocking and task-returning forms, plus client
 * termination. MATLABEngine's static methods reach the factory only through Default, so whichever
 * of them runs first creates MATLABEngineFactoryImpl, whose constructor sets up the native client
 * session. A failure to load the native library at that point becomes MATLABNotAvailableException.
 * Because the field stays null after such a failure, the next access tries again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MATLAB.Engine.Impl;

namespace MathWorks.MATLAB.Engine
{
    /// <summary>
    /// Factory to create MATLABEngine object.
    /// </summary>
    internal abstract class MATLABEngineFactory
    {
        /// <summary>
        /// Default MATLABEngineFactory object.
        /// </summary>
        public static MATLABEngineFactory Default
        {
            // The getter takes no lock. Even so, the native session is created only once if two
            // threads construct a factory together, because the implementation's constructor
            // guards that step with its own static lock and flag; the later assignment to the
            // field wins.
            get
            {
                // Once set, the same instance is returned for the rest of the process, even after
                // TerminateEngineClient, because nothing resets the field.
                if (_Default != null)
                {
                    return _Default;
                }
                try
                {
                    // When no session exists yet, constructing the implementation calls into
                    // libMatlabEngine to set the client language and create the session. A missing
                    // native library therefore shows up here as DllNotFoundException.
                    _Default = new MATLABEngineFactoryImpl();
                }
                catch (DllNotFoundException e)
                {
                    // Only DllNotFoundException is converted; any other exception from the
                    // constructor propagates unchanged. In both cases the field stays null, so a
                    // later access retries construction.
                    throw Exceptions.MATLABNotAvailableException.FromDllNotFound(e);
                }
                // Reached only when construction succeeded, so the value returned is never null.
                return _Default;
            }
        }             
        /// <summary>
        /// Assigned only by the getter above.
        /// </summary>
        private static MATLABEngineFactory _Default;
        /// <summary>
        /// Terminating the existing session with MATLAB engine.  
        /// Once TerminateEngineClient() is called, you can't start a new session.
        /// Calls to StartMATLAB(), StartMATLABAsync(), FindMATLAB() or 
        /// ConnectMATLAB() then fail.
        /// </summary>
        public abstract void TerminateEngineClient();
        /// <summary>
        /// Starts an out-of-process MATLAB engine instance (with options).
        /// (This method blocks until MATLAB engine is released.)
        /// </summary>
        /// <param name="options">
        /// The options that generally mirror the command-line options of the 
        /// MATLAB executable.
        /// </param>
        /// <returns>
        /// The MATLABEngine object.
        /// </returns>
        /// <exception cref="MathWorks.MATLAB.Exceptions.MATLABNotAvailableException">
        /// Occurs if error is encountered when launching MATLAB.
        /// </exception>      
        public abstract MATLABEngine StartMATLAB(string[] options);
        /// <summary>
        /// Fetches the list of available MATLAB sessions that are sharing its engine.
        /// (This method blocks until list is ready)
        /// </summary>
        /// <returns>
        /// An array of fetched session names. If no MATLAB is available, 
        /// an empty array is returned.
        /// </returns>      
        public abstract string[] FindMATLAB();
        /// <summary>
        /// Connects to a MATLAB process that is sharing its MATLAB engine and 
        /// provides a handle that can be used to invoke and communicate 
        /// with MATLAB.
        /// </summary>
        /// <remarks>
        /// If more than one MATLAB session is sharing its engine and no name 
        /// is provided, the engine connects to the first session in the set 
        /// returned by FindMATLAB().
        /// </remarks>      
        /// <returns>
        /// The MATLABEngine object.
        /// </returns>              
        public abstract MATLABEngine ConnectMATLAB();
        /// <summary>
        /// Connects to a specified MATLAB process that is sharing 
        /// its MATLAB engine and provides a handle that can be used 
        /// to invoke and communicate with MATLAB.
        /// </summary>
        /// <param name="name">
        /// Name of the engine with which to establish communications.
        /// The name is retrieved by calling FindMATLAB() or FindMATLABAsync().
        /// </param>     
        /// <returns>
        /// The MATLABEngine object.
        /// </returns>          
        public abstract MATLABEngine ConnectMATLAB(string name);
        /// <summary>
        /// Starts an out-of-process MATLAB engine instance (with options and 
        /// cancellation token).
        /// </summary>
        /// <param name="options">
        /// The options that generally mirror the command-line options of the 
        /// MATLAB executable.
        /// </param>
        /// <param name="cancelToken">
        /// The cancellation token to control invoking MATLAB operation. 
        /// It provides a way to exit early. 
        /// </param>
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns> 
        /// <exception cref="MathWorks.MATLAB.Exceptions.MATLABNotAvailableException">
        /// Occurs if error is encountered when intializing MATLAB.
        /// </exception> 
        public abstract Task<MATLABEngine> StartMATLABAsync(string[] options, 
            CancellationToken cancelToken);        
        /// <summary>
        /// Fetches the list of available MATLAB sessions that are sharing its engine.
        /// </summary>
        /// <param name="cancelToken">
        /// The cancellation token to control invoking MATLAB operation. 
        /// It provides a way to exit early. 
        /// </param>
        /// <returns>
        /// A task that represents the list of names fetched asynchronously.
        /// If no MATLAB sessions are available, an empty array is returned.
        /// </returns>             
        public abstract Task<string[]> FindMATLABAsync(
            CancellationToken cancelToken);
        /// <summary>
        /// Connects to a specified MATLAB process that is sharing 
        /// its MATLAB engine and provides a handle that can be used 
        /// to invoke and communicate with MATLAB.
        /// </summary>
        ///<param name="name">
        /// Name of the engine with which to establish communications.
        /// The name is retrieved by calling FindMATLAB() or FindMATLABAsync().
        /// </param> 
        /// <param name="cancelToken">
        /// The cancellation token to control invoking MATLAB operation. 
        /// It provides a way to exit early. 
        /// </param> 
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns>        
        public abstract Task<MATLABEngine> ConnectMATLABAsync(
            string name,
            CancellationToken cancelToken);          
        /// <summary>
        /// Connects to a MATLAB process that is sharing its MATLAB engine and 
        /// provides a handle that can be used to invoke and communicate with MATLAB.  
        /// </summary>
        /// <remarks>
        /// If more than one MATLAB session is sharing its engine and no name 
        /// is provided, the engine connects to the first session in the set 
        /// returned by FindMATLABAsync.
        /// </remarks>      
        /// <param name="cancelToken">
        /// The cancellation token to control invoking MATLAB operation. 
        /// It provides a way to exit early. 
        /// </param>.
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns>         
        public abstract Task<MATLABEngine> ConnectMATLABAsync(
            CancellationToken cancelToken);
    }
}
