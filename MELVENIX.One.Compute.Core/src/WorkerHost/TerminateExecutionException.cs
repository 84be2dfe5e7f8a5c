/*
 * Abstract base for exceptions that end execution, carrying an integer error code beside the
 * message and an optional inner exception.
 */
using System;

namespace MELVENIX.One.Compute.Core.WorkerHost
{
    public abstract class TerminateExecutionException : Exception
    {
        protected TerminateExecutionException(string message, int errorCode, Exception? innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
