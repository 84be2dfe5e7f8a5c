using MELVENIX.One.Compute.Core.Utilities;
using Microsoft.Azure.Storage.Blob;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.FileTransfer
{
    /// <summary>
    /// Compares a blob's length and, where the blob has one, its MD5 with the local file.
    /// </summary>
    public class FileTransferValidator : IFileTransferValidator
    {
        public bool IsValidUpload(CloudBlockBlob destBlob, string sourcePath) => IsSame(destBlob, sourcePath);

        public bool IsValidDownload(string destPath, CloudBlockBlob sourceBlob) => IsSame(sourceBlob, destPath);

        private static bool IsSame(CloudBlockBlob blob, string localPath)
        {
            blob.FetchAttributes();
            if (blob.Properties.Length != FileHelper.GetLocalFileLength(localPath))
                return false;
            var blobMd5 = blob.Properties.ContentMD5;
            return string.IsNullOrEmpty(blobMd5) || blobMd5 == FileHelper.GetLocalFileCheckSum(localPath);
        }
    }
}
