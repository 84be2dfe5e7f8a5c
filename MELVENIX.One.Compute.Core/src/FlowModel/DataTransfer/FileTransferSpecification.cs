using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel.DataTransfer
{
    /// <summary>
    /// Files to transfer from a source to a destination; no selected files means all files.
    /// </summary>
    [DataContract]
    public class FileTransferSpecification
    {
        [DataMember]
        public StorageSpecification SourceSpecification { get; set; }

        [DataMember]
        public StorageSpecification DestinationSpecification { get; set; }

        [DataMember]
        public string[] SelectedFiles { get; set; }

        [DataMember]
        public string[] ExcludedFiles { get; set; }
    }
}
