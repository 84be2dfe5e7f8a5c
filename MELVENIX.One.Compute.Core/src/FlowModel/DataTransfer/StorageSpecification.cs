using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel.DataTransfer
{
    /// <summary>
    /// A place that files are transferred from or to.
    /// </summary>
    [DataContract]
    public abstract class StorageSpecification
    {
    }
}
