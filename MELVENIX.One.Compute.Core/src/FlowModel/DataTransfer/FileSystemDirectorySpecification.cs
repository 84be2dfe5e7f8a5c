/*
 * Describes a local folder as a transfer source or destination; its path is normalized by the
 * shared file helper rather than here.
 */
using System.Runtime.Serialization;
using MELVENIX.One.Compute.Core.Utilities;

namespace MELVENIX.One.Compute.Core.FlowModel.DataTransfer
{
    /// <summary>
    /// A local folder.
    /// </summary>
    [DataContract]
    public class FileSystemDirectorySpecification : StorageSpecification
    {
        [DataMember]
        public string Directory { get; set; }

        public string GetNormalizedDirectory() => FileHelper.MakeDirectorySeparatorsConsistent(Directory);
    }
}
