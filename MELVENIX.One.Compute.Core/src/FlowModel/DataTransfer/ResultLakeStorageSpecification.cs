using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel.DataTransfer
{
    /// <summary>
    /// The platform's result lake as a destination.
    /// </summary>
    [DataContract]
    public class ResultLakeStorageSpecification : StorageSpecification
    {
    }
}
