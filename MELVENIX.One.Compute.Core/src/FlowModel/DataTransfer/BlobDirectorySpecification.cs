using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel.DataTransfer
{
    /// <summary>
    /// A folder in a blob container.
    /// </summary>
    [DataContract]
    public class BlobDirectorySpecification : StorageSpecification
    {
        [DataMember]
        public string ContainerUrl { get; set; }

        [DataMember]
        public string Directory { get; set; }

        /// <summary>
        /// The folder with '/' separators and no leading or trailing '/'.
        /// </summary>
        public string GetNormalizedDirectory() => Directory?.Replace('\\', '/').Trim('/');
    }
}
