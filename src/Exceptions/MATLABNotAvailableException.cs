/*
 * Raised when no session can be started, found or connected to: the native library is missing,
 * the client was terminated, the native call set its error flag, or no shared session has the name
 * asked for.
 */
using System;

namespace MathWorks.MATLAB.Exceptions
{
    public class MATLABNotAvailableException : Exception
    {
        public MATLABNotAvailableException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        internal static MATLABNotAvailableException FromErrorFlag()
        {
            return new MATLABNotAvailableException("The session could not be started or connected to.");
        }

        internal static MATLABNotAvailableException FromTerminatedSession()
        {
            return new MATLABNotAvailableException("The engine client has been terminated.");
        }

        internal static MATLABNotAvailableException FromMatlabNotFound(string name, string[] names)
        {
            return new MATLABNotAvailableException(
                $"No shared session named '{name}'. Shared sessions: [{string.Join(", ", names)}]");
        }

        internal static MATLABNotAvailableException FromDllNotFound(DllNotFoundException e)
        {
            return new MATLABNotAvailableException("libMatlabEngine could not be loaded.", e);
        }
    }
}
