/*
 * Exception for failed input downloads. It passes a default message when none is given, plus the
 * fixed value -100, to TerminateExecutionException.
 */
using System;

using MELVENIX.One.Compute.Core.WorkerHost;

namespace MELVENIX.One.Compute.Core.DataTransfer {
    public class InputFileTransferException : TerminateExecutionException {
        public InputFileTransferException(string message = null, Exception innerException = null)
            : base(message ?? "Failed to download one or more input files. Terminating execution.", -100, innerException) {
        }
    }
}
