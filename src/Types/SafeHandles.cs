/*
 * Native handles as they cross libMatlabEngine's C entry points: a session and a function call in
 * progress are each one 64-bit value passed by value, and a native array is owned by a SafeHandle
 * that frees it when released.
 */
using System;
using System.Runtime.InteropServices;

namespace MathWorks.MATLAB.Types.SafeHandles
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct MatlabHandle
    {
        public UInt64 Pointer;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TaskHandle
    {
        public UInt64 Pointer;
    }

    internal sealed class ArrayImplHandle : SafeHandle
    {
        public ArrayImplHandle(IntPtr array) : base(IntPtr.Zero, true)
        {
            SetHandle(array);
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            MATLABArrayFactory.DestroyArray(handle);
            return true;
        }
    }
}
