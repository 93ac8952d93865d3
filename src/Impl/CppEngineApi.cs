/*
 * Wraps libMatlabEngine's C entry points for managed callers. The private P/Invoke declarations
 * fix how strings, flags and callbacks are marshalled, and the public static methods manage the
 * unmanaged memory around each call. Option and argument lists go out as blocks of pointers built
 * with Marshal and are kept only for the duration of the native call. Session names come back as a
 * native pointer array that is copied and then handed back to the library to free.
 * FevalWithCompletion starts a function call whose results, output and errors arrive through
 * callbacks held by FevalTaskBuilder, which exposes the outcome as a Task.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MATLAB.Types;
using MathWorks.MATLAB.Types.SafeHandles;

namespace MathWorks.MATLAB.Engine.Impl
{
    internal static class CppEngineApi
    {
        /// <summary>
        /// If this library can't be loaded, the first call into it throws DllNotFoundException,
        /// which MATLABEngineFactory.Default converts into MATLABNotAvailableException.
        /// </summary>
        private const string LibMatlabEngine = "libMatlabEngine";

        // C API calls exported from C library
        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern void cpp_engine_create_session();

        /// <summary>
        /// Options arrive as a pointer to an array of UTF-16 string pointers together with their
        /// count, and the error flag is marshalled as a single byte.
        /// </summary>
        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern MatlabHandle cpp_engine_create_out_of_process_matlab(IntPtr options, UInt64 size, [MarshalAs(UnmanagedType.I1)] out bool errFlag);

        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern MatlabHandle cpp_engine_attach_shared_matlab(
            [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.I1)] out bool errFlag);

        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern UInt64 cpp_engine_find_shared_matlab(out IntPtr names);

        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern void cpp_engine_destroy_names(IntPtr names, UInt64 size);

        /// <summary>
        /// The function name is marshalled as a narrow LPStr string, unlike the option and session
        /// names, which are UTF-16.
        /// </summary>
        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern TaskHandle cpp_engine_feval_with_completion(
                MatlabHandle matlabHandle,
                [MarshalAs(UnmanagedType.LPStr)] string function,
                UInt64 nlhs,
                [MarshalAs(UnmanagedType.I1)] bool scalar,
                IntPtr args,
                UInt64 nrhs,
                [MarshalAs(UnmanagedType.FunctionPtr)] FevalTaskBuilder.DelFevalSuccess success, 
                [MarshalAs(UnmanagedType.FunctionPtr)] FevalTaskBuilder.DelFevalException exception, 
                IntPtr p,
                IntPtr output, 
                IntPtr error, 
                [MarshalAs(UnmanagedType.FunctionPtr)] FevalTaskBuilder.DelWrite writer, 
                [MarshalAs(UnmanagedType.FunctionPtr)] FevalTaskBuilder.DelDelete deleter);
         
        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern void cpp_engine_destroy_task_handle(TaskHandle taskHandle);

        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern void cpp_engine_terminate_out_of_process_matlab(MatlabHandle matlabHandle);

        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern void cpp_engine_terminate_session();

        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool cpp_engine_cancel_feval_with_completion(TaskHandle taskHandle, [MarshalAs(UnmanagedType.I1)] bool allowInteruption);

        [DllImport(LibMatlabEngine, CharSet = CharSet.Unicode)]
        private static extern void cpp_engine_set_client_language([MarshalAs(UnmanagedType.LPStr)]string language);

        //
        // Interface functions representing entire Engine Api
        // from a C# perspective
        //

        public static void CreateSession()
        {
            cpp_engine_create_session();
        }

        /// <summary>
        /// Each option is copied into its own UTF-16 buffer, and that buffer's pointer is stored at
        /// offset i * IntPtr.Size. For example, with two options in a 64-bit process the block is
        /// 16 bytes, with pointers at offsets 0 and 8.
        /// </summary>
        public static MatlabHandle CreateOutOfProcessMatlab(string[] options, out bool errFlag)
        {
            // Copy managed string to unmanaged array and pass to native library
            IntPtr unmanagedOptions = Marshal.AllocHGlobal(IntPtr.Size * options.Length);
            
            for (int i = 0; i < options.Length; i++)
            {
                IntPtr unmanaged_i = Marshal.StringToHGlobalUni(options[i]);
                var offset = i * IntPtr.Size;
                Marshal.WriteIntPtr(unmanagedOptions, offset, unmanaged_i);
            }

            var matlabHandle = cpp_engine_create_out_of_process_matlab(unmanagedOptions,
                (UInt64) options.Length, out errFlag);
            
            // Free unmanaged memory after use
            for (int i = 0; i < options.Length; i++)
            {
                // The string pointers are read back from the block because that is the only place
                // they were kept. Each string is freed before the block itself.
                var offset = i * IntPtr.Size;
                IntPtr unmanaged_i = Marshal.ReadIntPtr(unmanagedOptions, offset);
                Marshal.FreeHGlobal(unmanaged_i);
            }
            Marshal.FreeHGlobal(unmanagedOptions);

            return matlabHandle;
        }

        public static string[] FindSharedMatlab()
        {
            // The native call returns the count and sets ptrSessionNames to an array of that many
            // UTF-16 string pointers.
            UInt64 numSessions = cpp_engine_find_shared_matlab(out IntPtr ptrSessionNames);
            string[] sessions = new string[numSessions];
            for (int i = 0; i < (int)numSessions; i++)
            {
                var offset = i * IntPtr.Size;
                IntPtr session = Marshal.ReadIntPtr(ptrSessionNames, offset);
                // Each name is copied into a managed string, so the native array can be released
                // right after the loop.
                sessions[i] = Marshal.PtrToStringUni(session);
            }
            // The same count is passed back so the library can free every name along with the
            // array.
            cpp_engine_destroy_names(ptrSessionNames, numSessions);
            return sessions;
        }

        public static MatlabHandle AttachSharedMatlab(string name, out bool errFlag)
        {
            return cpp_engine_attach_shared_matlab(name, out errFlag);
        }

        public static void TerminateOutOfProcessMatlab(MatlabHandle matlabHandle)
        {
            cpp_engine_terminate_out_of_process_matlab(matlabHandle);
        }

        public static void TerminateSession()
        {
            cpp_engine_terminate_session();
        }

        public static Task<ArrayImplHandle[]> FevalWithCompletion(MatlabHandle matlabHandle,
            string functionName,
            int outputCount,
            TextWriter outputStream,
            TextWriter errorStream,
            ArrayImplHandle[] args,
            CancellationToken cancelToken)
        {
            // An already cancelled token returns a cancelled task before any unmanaged memory is
            // allocated or any native call is made.
            if (cancelToken.IsCancellationRequested)
                return Task.FromCanceled<ArrayImplHandle[]>(cancelToken);

            IntPtr unmanagedArgs = Marshal.AllocHGlobal(args.Length * IntPtr.Size);

            for (int i = 0; i < args.Length; i++)
            {
                // The raw handle values are written without adding references to the SafeHandles.
                Marshal.WriteIntPtr(unmanagedArgs, i * IntPtr.Size, args[i].DangerousGetHandle());
            }

            // The builder receives the native destroy and cancel functions, so the task it builds
            // can release and cancel the native task handle.
            var builder = new FevalTaskBuilder(outputStream, errorStream, cancelToken,
                cpp_engine_destroy_task_handle,
                cpp_engine_cancel_feval_with_completion);
            // The scalar flag is true exactly when one output is requested. For example,
            // outputCount 1 gives nlhs 1 with scalar true, and outputCount 2 gives nlhs 2 with
            // scalar false.
            var taskHandle =
                cpp_engine_feval_with_completion(
                    matlabHandle, 
                    functionName,
                    (UInt64)outputCount,
                    outputCount == 1,
                    unmanagedArgs,
                    (UInt64)args.Length, 
                    builder.SuccessCallback, 
                    builder.ExceptionCallback,
                    FevalTaskBuilder.P,
                    FevalTaskBuilder.OutputPtr,
                    FevalTaskBuilder.ErrorPtr,
                    builder.WriteCallback,
                    builder.DeleteCallback);

            // The native task handle exists only once the call returns, so it is given to the
            // builder afterwards.
            builder.TaskHandle = taskHandle;

            // The argument pointer block is freed as soon as the native call returns, so the
            // library can read it only during the call.
            Marshal.FreeHGlobal(unmanagedArgs);

            return builder.Task;
        }

        // Reports .NET as the client language to the native library.
        public static void SetClientLanguage() 
        {
            cpp_engine_set_client_language(".NET");
        }
        
    }
}
