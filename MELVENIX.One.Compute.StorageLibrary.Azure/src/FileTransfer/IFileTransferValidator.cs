using Microsoft.Azure.Storage.Blob;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.FileTransfer
{
    /// <summary>
    /// Checks that a transferred file arrived whole.
    /// </summary>
    public interface IFileTransferValidator
    {
        bool IsValidUpload(CloudBlockBlob destBlob, string sourcePath);
        bool IsValidDownload(string destPath, CloudBlockBlob sourceBlob);
    }
}
