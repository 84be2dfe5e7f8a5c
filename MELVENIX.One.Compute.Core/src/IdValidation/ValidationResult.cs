/*
 * Immutable outcome of an id check: whether it passed, the message describing the expected format,
 * and any exception caught while checking. The validators set the message whether or not the check
 * passed.
 */
using System;

namespace MELVENIX.One.Compute.Core.IdValidation
{
    public class ValidationResult
    {
        public ValidationResult(bool isValid, string message, Exception innerException)
        {
            IsValid = isValid;
            Message = message;
            InnerException = innerException;
        }

        public bool IsValid { get; }

        public string Message { get; }

        public Exception InnerException { get; }
    }
}
