/*
 * Holds the callbacks of one native function call and exposes its outcome as a Task. The native
 * worker reports results, an error message or text through the callbacks and then calls the
 * deleter; the builder keeps itself alive until then. The native task handle is destroyed once,
 * when both the deleter has run and the handle has been set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MATLAB.Exceptions;
using MathWorks.MATLAB.Types.SafeHandles;

namespace MathWorks.MATLAB.Engine.Impl
{
    internal class FevalTaskBuilder
    {
        public delegate void DelFevalSuccess(IntPtr p, IntPtr results, UInt64 count);
        public delegate void DelFevalException(IntPtr p, IntPtr message);
        public delegate void DelWrite(IntPtr p, IntPtr stream, IntPtr text, UInt64 length);
        public delegate void DelDelete(IntPtr p);

        /// <summary>
        /// OnWrite compares the stream argument only with OutputPtr. Any other value, ErrorPtr
        /// included, goes to the error writer.
        /// </summary>
        public static readonly IntPtr P = IntPtr.Zero;
        public static readonly IntPtr OutputPtr = new IntPtr(1);
        public static readonly IntPtr ErrorPtr = new IntPtr(2);

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running on the native worker's
        /// thread inside the callback that completes the task.
        /// </summary>
        private readonly TaskCompletionSource<ArrayImplHandle[]> _completion =
            new TaskCompletionSource<ArrayImplHandle[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TextWriter _output;
        private readonly TextWriter _error;
        private readonly CancellationToken _cancelToken;
        private readonly Action<TaskHandle> _destroy;
        /// <summary>
        /// The cancel callback is called with the task handle and true. Its return value alone
        /// decides whether the task ends as cancelled.
        /// </summary>
        private readonly Func<TaskHandle, bool, bool> _cancel;
        /// <summary>
        /// This handle roots the builder, and with it the four delegates the native side calls,
        /// until Release frees it.
        /// </summary>
        private GCHandle _self;
        private CancellationTokenRegistration _registration;
        private TaskHandle _taskHandle;
        /// <summary>
        /// Counts the two events the cleanup waits for: the TaskHandle setter and OnDelete. Either
        /// order works; if the deleter runs first the count goes 2→1, and then the setter takes it
        /// 1→0 and cleans up.
        /// </summary>
        private int _pending = 2;

        public FevalTaskBuilder(TextWriter output, TextWriter error, CancellationToken cancelToken,
            Action<TaskHandle> destroy, Func<TaskHandle, bool, bool> cancel)
        {
            _output = output;
            _error = error;
            _cancelToken = cancelToken;
            _destroy = destroy;
            _cancel = cancel;
            // The delegates are kept in properties so the same instances stay reachable through
            // the rooted builder while native code holds pointers to them.
            SuccessCallback = OnSuccess;
            ExceptionCallback = OnException;
            WriteCallback = OnWrite;
            DeleteCallback = OnDelete;
            _self = GCHandle.Alloc(this);
        }

        public DelFevalSuccess SuccessCallback { get; }
        public DelFevalException ExceptionCallback { get; }
        public DelWrite WriteCallback { get; }
        public DelDelete DeleteCallback { get; }
        public Task<ArrayImplHandle[]> Task => _completion.Task;

        public TaskHandle TaskHandle
        {
            get => _taskHandle;
            set
            {
                _taskHandle = value;
                // The registration is made only after the handle is stored, so the cancel callback
                // always has a handle. If the token is already cancelled, Register runs the
                // callback at once on this thread.
                _registration = _cancelToken.Register(() =>
                {
                    if (_cancel(_taskHandle, true))
                    {
                        // TrySetCanceled is a no-op if a result or exception was already set.
                        _completion.TrySetCanceled(_cancelToken);
                    }
                });
                // This runs after registering, so a cleanup reached here disposes a registration
                // that already exists.
                Release();
            }
        }

        private void OnSuccess(IntPtr p, IntPtr results, UInt64 count)
        {
            var arrays = new ArrayImplHandle[count];
            for (int i = 0; i < arrays.Length; i++)
            {
                // The results are a native array of pointers read at i * IntPtr.Size, so for count
                // 2 on a 64-bit process the offsets are 0 and 8. Each pointer is wrapped so that
                // disposing it frees the native array.
                arrays[i] = new ArrayImplHandle(Marshal.ReadIntPtr(results, i * IntPtr.Size));
            }
            _completion.TrySetResult(arrays);
        }

        private void OnException(IntPtr p, IntPtr message)
        {
            _completion.TrySetException(new MATLABExecutionException(Marshal.PtrToStringUni(message)));
        }

        private void OnWrite(IntPtr p, IntPtr stream, IntPtr text, UInt64 length)
        {
            var writer = stream == OutputPtr ? _output : _error;
            // The length is a count of UTF-16 characters. A null writer drops the text.
            writer?.Write(Marshal.PtrToStringUni(text, (int)length));
        }

        private void OnDelete(IntPtr p)
        {
            Release();
        }

        private void Release()
        {
            if (Interlocked.Decrement(ref _pending) == 0)
            {
                // Disposing the registration first stops the token from reaching this builder. The
                // native handle is destroyed next, and the GCHandle is freed last.
                _registration.Dispose();
                _destroy(_taskHandle);
                _self.Free();
            }
        }
    }
}
