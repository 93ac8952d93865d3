/*
 * Hands out engine handles: every static method forwards to the shared
 * MATLABEngineFactory.Default, whose implementation either launches a new out-of-process MATLAB or
 * attaches to a session that is sharing its engine. Overloads without options pass an empty array,
 * and overloads without a token pass CancellationToken.None, so each call lands on one factory
 * method. The first use of Default creates the native client session. TerminateEngineClient ends
 * that session for the whole process, after which start, find and connect calls fail with
 * MATLABNotAvailableException. Each engine returned carries its own Workspace, built when the
 * engine is constructed.
 */
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MATLAB.Types;
using MathWorks.MATLAB.Exceptions;

namespace MathWorks.MATLAB.Engine
{
    /// <summary>
    /// Represents an instance of the MATLAB engine.
    /// </summary>
    /// <example>
    /// The following example illustrates the use of the scalar disp() function in
    /// MATLAB that displays a value of a scalar array.
    /// <code>
    /// MATLABEngine matlab = MATLABEngine.StartMATLAB();
    /// matlab.Feval("disp", 0d, 1d);
    /// matlab.Dispose();
    /// </code>
    /// </example>
    public abstract class MATLABEngine : MATLABProvider
    {
        /// <summary>
        /// MATLABEngine constructor.
        /// </summary>
        /// <param name="arrayFactory">
        /// The MATLABArrayFactory object that can be used to create MATLAB arrays.
        /// </param>
        internal MATLABEngine(MATLABArrayFactory arrayFactory) : base(arrayFactory)
        {
            // The workspace is bound to this engine instance at construction and can't be
            // reassigned, since the property is get-only.
            Workspace = new MATLABWorkspace(this);
        }
        /// <summary>
        /// MATLAB workspace associated with the MATLAB engine.
        /// Workspace is where all variables defined by MATLAB code or variables
        /// that have been defined in your C# code and have been moved to the
        /// engine's workspace. All variables in the engine's workspace are
        /// modifiable by MATLAB code.
        /// </summary>
        public MATLABWorkspace Workspace { get; }
        /// <summary>
        /// Terminating the existing session with MATLAB engine.  
        /// Once TerminateEngineClient() is called, you can't start a new session.
        /// Calls to StartMATLAB(), StartMATLABAsync(), FindMATLAB() or 
        /// ConnectMATLAB() then fail.
        /// </summary>
        public static void TerminateEngineClient()
        {           
            // Accessing Default here builds the factory if it doesn't exist yet, which creates the
            // native session just before terminating it. Termination is one-way: the flag behind
            // it is static and never cleared, and a second call does nothing. If the native
            // library can't be loaded, this throws MATLABNotAvailableException instead of
            // DllNotFoundException.
            MATLABEngineFactory.Default.TerminateEngineClient();
        }
        /// <summary>
        /// Starts an out-of-process MATLAB engine instance.
        /// (This method blocks until the MATLAB engine is released.)
        /// </summary>
        /// <returns>
        /// The MATLABEngine object.
        /// </returns>
        /// <exception cref="MathWorks.MATLAB.Exceptions.MATLABNotAvailableException">
        /// Occurs if error is encountered when launching MATLAB.
        /// </exception>  
        public static MATLABEngine StartMATLAB()
        {
            // An empty array is passed rather than null because the factory rejects null options
            // with ArgumentNullException. The factory checks for a terminated client first, then
            // launches the process, and turns a native error flag into
            // MATLABNotAvailableException.
            return MATLABEngineFactory.Default.StartMATLAB(new string[] { });
        }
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
        public static MATLABEngine StartMATLAB(params string[] options)
        {
            // Because options is a params array, StartMATLAB("-r", "x") arrives as a two-element
            // array, while a call with no arguments binds to the parameterless overload above. An
            // explicit null array reaches the factory and raises ArgumentNullException. Each
            // string is copied to native memory as UTF-16 only for the duration of the launch
            // call.
            return MATLABEngineFactory.Default.StartMATLAB(options);
        }
        /// <summary>
        /// Starts an out-of-process MATLAB engine instance.
        /// </summary>
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns>
        /// <exception cref="MathWorks.MATLAB.Exceptions.MATLABNotAvailableException">
        /// Occurs if error is encountered when launching MATLAB.
        /// </exception> 
        public static Task<MATLABEngine> StartMATLABAsync()
        {
            // The factory method is async, so a terminated client or a cancelled token surfaces
            // through the returned task rather than as a synchronous throw. After those checks,
            // the blocking StartMATLAB runs through AsyncHelpers together with the token.
            return MATLABEngineFactory.Default.StartMATLABAsync(
                new string[] { },
                CancellationToken.None);
        }
        /// <summary>
        /// Starts an out-of-process MATLAB engine instance (with options).
        /// </summary>
        /// <param name="options">
        /// The options that generally mirror the command-line options of the 
        /// MATLAB executable.
        /// </param>
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns> 
        /// <exception cref="MathWorks.MATLAB.Exceptions.MATLABNotAvailableException">
        /// Occurs if error is encountered when launching MATLAB.
        /// </exception> 
        public static Task<MATLABEngine> StartMATLABAsync(params string[] options)
        {
            // A null options array is also reported through the returned task as
            // ArgumentNullException, because that check sits inside the factory's async method
            // after the termination and cancellation checks.
            return MATLABEngineFactory.Default.StartMATLABAsync(
                options,
                CancellationToken.None);
        }
        /// <summary>
        /// Starts an out-of-process MATLAB engine instance (with cancellation token).
        /// </summary>
        /// <param name="cancelToken">
        /// The cancellation token to control invoking MATLAB operation. 
        /// It provides a way to exit early. 
        /// </param>
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns> 
        /// <exception cref="MathWorks.MATLAB.Exceptions.MATLABNotAvailableException">
        /// Occurs if error is encountered when launching MATLAB.
        /// </exception> 
        public static Task<MATLABEngine> StartMATLABAsync(CancellationToken cancelToken)
        {
            // A token that is already cancelled yields a cancelled task before any process is
            // launched. Otherwise the token is handed to AsyncHelpers.WithInterruptInternal along
            // with the launch work.
            return MATLABEngineFactory.Default.StartMATLABAsync(
                new string[] { },
                cancelToken);
        }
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
        /// </param>.
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns> 
        /// <exception cref="MathWorks.MATLAB.Exceptions.MATLABNotAvailableException">
        /// Occurs if error is encountered when launching MATLAB.
        /// </exception> 
        public static Task<MATLABEngine> StartMATLABAsync(string[] options, 
            CancellationToken cancelToken)
        {
            // Inside the factory the checks run in this order: termination, then cancellation,
            // then null options. A terminated client therefore reports MATLABNotAvailableException
            // even when the token is cancelled and options is null.
            return MATLABEngineFactory.Default.StartMATLABAsync(
                options,
                cancelToken);
        }
        /// <summary>
        /// Fetches the list of available MATLAB sessions that are sharing its engine.
        /// (This method blocks until list is ready)
        /// </summary>
        /// <returns>
        /// An array of fetched session names. If no MATLAB is available, 
        /// an empty array is returned.
        /// </returns>      
        public static string[] FindMATLAB()
        {
            // The native lookup returns a count and an array of UTF-16 name pointers. Each name is
            // copied into a managed string before the native array is released, so the caller owns
            // the whole result. A count of zero gives an empty array.
            return MATLABEngineFactory.Default.FindMATLAB();
        }
        /// <summary>
        /// Fetches the list of available MATLAB sessions that are sharing its engine.
        /// </summary>
        /// <returns>
        /// A task that represents the list of names fetched asynchronously.
        /// If no MATLAB processes are available, an empty array is returned.
        /// </returns>              
        public static Task<string[]> FindMATLABAsync()
        {
            // Runs FindMATLAB through AsyncHelpers.MakeAsyncInternal, and CancellationToken.None
            // never requests cancellation.
            return MATLABEngineFactory.Default.FindMATLABAsync(
                CancellationToken.None);
        }
        /// <summary>
        /// Fetches the list of available MATLAB sessions that are sharing its engine.
        /// </summary>
        /// <param name="cancelToken">
        /// The cancellation token to control invoking MATLAB operation. 
        /// It provides a way to exit early. 
        /// </param>.
        /// <returns>
        /// A task that represents the list of names fetched asynchronously.
        /// If no MATLAB processes are available, an empty array is returned.
        /// </returns>               
        public static Task<string[]> FindMATLABAsync(CancellationToken cancelToken)
        {
            // The token is checked once, before the lookup is scheduled. The factory doesn't pass
            // it on to the lookup work, unlike the start and connect forms.
            return MATLABEngineFactory.Default.FindMATLABAsync(cancelToken);
        }
        /// <summary>
        /// Connects to a MATLAB process that is sharing its MATLAB engine and 
        /// provides a handle that can be used to invoke and communicate with MATLAB.
        /// </summary>
        /// <remarks>
        /// If more than one MATLAB session is sharing its engine and no name 
        /// is provided, the engine connects to the first session in the set returned 
        /// by FindMATLAB().
        /// </remarks>    
        /// <returns>
        /// The MATLABEngine object.
        /// </returns>             
        public static MATLABEngine ConnectMATLAB()
        {
            // If FindMATLAB returns no names, the factory launches a new process with the options
            // "-r" and "matlab.engine.shareEngine" instead of failing; otherwise it attaches to
            // names[0]. For example, with sessions ["A", "B"] it attaches to "A", and with none it
            // starts a fresh process. A native error flag in either branch becomes
            // MATLABNotAvailableException.
            return MATLABEngineFactory.Default.ConnectMATLAB();
        }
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
        public static MATLABEngine ConnectMATLAB(string name)
        {
            // The name must equal an entry from FindMATLAB under ordinal, case-sensitive
            // comparison. With sessions ["Session_1"], asking for "session_1" throws
            // MATLABNotAvailableException built from the name and the list that was found. This
            // overload never launches a process, and a null name throws ArgumentNullException.
            return MATLABEngineFactory.Default.ConnectMATLAB(name);
        }
        /// <summary>
        /// Connects to a MATLAB process that is sharing its MATLAB engine and 
        /// provides a handle that can be used to invoke and communicate with MATLAB.  
        /// </summary>
        /// <remarks>
        /// If more than one MATLAB session is sharing its engine and no name 
        /// is provided, the engine connects to the first session in the set 
        /// returned by FindMATLABAsync.
        /// </remarks>      
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns>         
        public static Task<MATLABEngine> ConnectMATLABAsync()
        {
            // Follows the same rule as ConnectMATLAB(): attach to the first shared session, or
            // launch a new shared one when there is none. The work runs through AsyncHelpers, and
            // termination is reported through the task.
            return MATLABEngineFactory.Default.ConnectMATLABAsync(
                CancellationToken.None);
        }        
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
        public static Task<MATLABEngine> ConnectMATLABAsync(
            CancellationToken cancelToken)
        {
            // An already-cancelled token gives a cancelled task. Otherwise the token goes with the
            // work to WithInterruptInternal, as in StartMATLABAsync.
            return MATLABEngineFactory.Default.ConnectMATLABAsync(cancelToken);
        }
        /// <summary>
        /// Connects to a specified MATLAB process that is sharing 
        /// its MATLAB engine and provides a handle that can be used to invoke 
        /// and communicate with MATLAB
        /// </summary>
        /// <param name="name">
        /// Name of the engine with which to establish communications.
        /// The name is retrieved by calling FindMATLAB() or FindMATLABAsync().
        /// </param>   
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns>                     
        public static Task<MATLABEngine> ConnectMATLABAsync(string name)
        {
            // Wraps the blocking ConnectMATLAB(name) in a task, so a null name faults the task
            // with ArgumentNullException rather than throwing at the call site.
            return MATLABEngineFactory.Default.ConnectMATLABAsync(
                name, 
                CancellationToken.None);
        }
        /// <summary>
        /// Connects to a specified MATLAB process that is sharing 
        /// its MATLAB engine and provides a handle that can be used to invoke 
        /// and communicate with MATLAB.
        /// </summary>
        /// <param name="name">
        /// Name of the engine with which to establish communications.
        /// The name is retrieved by calling FindMATLAB() or FindMATLABAsync().
        /// </param> 
        /// <param name="cancelToken">
        /// The cancellation token to control invoking MATLAB operation. 
        /// It provides a way to exit early. 
        /// </param>.
        /// <returns>
        /// A task that represents the MATLAB Engine resource that has been 
        /// fetched asynchronously.
        /// </returns>
        public static Task<MATLABEngine> ConnectMATLABAsync(
            string name, 
            CancellationToken cancelToken)
        {
            // The checks run in this order: termination, cancellation, then null name. The token
            // then goes with the work to WithInterruptInternal, as in the unnamed form.
            return MATLABEngineFactory.Default.ConnectMATLABAsync(name, cancelToken);
        }        
    }
}
