/*
 * Contract for uploading or downloading batches of files described by FileTransferSpecification,
 * with one result collection returned per call. Events report each transferred, skipped or failed
 * file. Two predicates over a pair of objects decide whether to transfer and whether to overwrite.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;

namespace MELVENIX.One.Compute.Core.DataTransfer {
    public interface IFileTransferService {
        event EventHandler<DataTransferEventArgs> FileTransferred;
        event EventHandler<DataTransferEventArgs> FileSkipped;
        event EventHandler<DataTransferEventArgs> FileFailed;
        Func<object,object,bool> ShouldOverwrite { get; set; }
        Func<object,object,bool> ShouldTransfer { get; set; }
        Task<IEnumerable<FileTransferResult>> UploadFilesAsync(IEnumerable<FileTransferSpecification> fileTransferSpecifications);
        Task<IEnumerable<FileTransferResult>> DownloadFilesAsync(IEnumerable<FileTransferSpecification> fileTransferSpecifications);
    }
}
