/*
 * Raised when a function call fails in the session; the message is the one the session reported.
 */
using System;

namespace MathWorks.MATLAB.Exceptions
{
    public class MATLABExecutionException : Exception
    {
        public MATLABExecutionException(string message) : base(message)
        {
        }
    }
}
