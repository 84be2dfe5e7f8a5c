/*
 * Immutable outcome of one file transfer: the source file, a message and a WorkStatus, all set
 * only in the constructor.
 */
using MELVENIX.One.Compute.Core.Scheduling;

namespace MELVENIX.One.Compute.Core.DataTransfer {
    public class FileTransferResult {
        public FileTransferResult(string sourceFile, string message, WorkStatus transferStatus) {
            this.SourceFile = sourceFile;           
            this.Message = message;
            this.TransferStatus = transferStatus;
        }

        public string SourceFile { get; }        

        public string Message { get; }

        public WorkStatus TransferStatus { get; }
    }
}
