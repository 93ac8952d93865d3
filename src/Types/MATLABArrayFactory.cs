/*
 * Turns .NET arguments into native arrays of libMatlabEngine and native results back into .NET
 * values: a double is a 1-element double array, a double[] a double array and a string a char
 * array. A 1-element double array comes back as a double.
 */
using System;
using System.Runtime.InteropServices;
using MathWorks.MATLAB.Types.SafeHandles;

namespace MathWorks.MATLAB.Types
{
    internal class MATLABArrayFactory
    {
        private const string LibMatlabEngine = "libMatlabEngine";

        [DllImport(LibMatlabEngine)]
        private static extern IntPtr cpp_engine_create_double_array(double[] data, UInt64 count);

        [DllImport(LibMatlabEngine)]
        private static extern IntPtr cpp_engine_create_char_array([MarshalAs(UnmanagedType.LPWStr)] string text);

        [DllImport(LibMatlabEngine)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool cpp_engine_array_is_char(IntPtr array);

        [DllImport(LibMatlabEngine)]
        private static extern UInt64 cpp_engine_get_array_count(IntPtr array);

        [DllImport(LibMatlabEngine)]
        private static extern void cpp_engine_get_doubles(IntPtr array, double[] data);

        [DllImport(LibMatlabEngine)]
        private static extern IntPtr cpp_engine_get_text(IntPtr array);

        [DllImport(LibMatlabEngine)]
        private static extern void cpp_engine_destroy_array(IntPtr array);

        /// <summary>
        /// The factory keeps no state of its own, so one shared instance serves every engine.
        /// </summary>
        public static MATLABArrayFactory Default { get; } = new MATLABArrayFactory();

        internal static void DestroyArray(IntPtr array)
        {
            cpp_engine_destroy_array(array);
        }

        public ArrayImplHandle CreateArray(object value)
        {
            switch (value)
            {
                case double d:
                    // A single double is wrapped as a 1-element array, so ToValue returns it as a
                    // double again.
                    return new ArrayImplHandle(cpp_engine_create_double_array(new[] { d }, 1));
                case double[] a:
                    // An empty array passes count 0 and comes back from ToValue as an empty
                    // double[].
                    return new ArrayImplHandle(cpp_engine_create_double_array(a, (UInt64)a.Length));
                case string s:
                    // The string is marshalled as a null-terminated UTF-16 string.
                    return new ArrayImplHandle(cpp_engine_create_char_array(s));
                default:
                    // A null or any other type, such as int or string[], throws here before any
                    // native call is made for that value.
                    throw new ArgumentException($"Values of type {value?.GetType().Name ?? "null"} can't be passed.");
            }
        }

        public object ToValue(ArrayImplHandle array)
        {
            // DangerousGetHandle takes no reference on the handle, so the caller must keep the
            // array undisposed until this method returns.
            IntPtr p = array.DangerousGetHandle();
            // This one count serves as both the text length and the size of the double buffer.
            int count = (int)cpp_engine_get_array_count(p);
            if (cpp_engine_array_is_char(p))
            {
                // A char array always becomes a string, even with one character. For "hi" the
                // count is 2.
                return Marshal.PtrToStringUni(cpp_engine_get_text(p), count);
            }
            var data = new double[count];
            cpp_engine_get_doubles(p, data);
            // A count of exactly 1 gives a double, and any other count gives a double[]. So 5 →
            // 5d, while [11 12] stays a double[].
            return count == 1 ? data[0] : data;
        }
    }
}
