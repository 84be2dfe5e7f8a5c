using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// Refers to an application package by id and, optionally, version.
    /// </summary>
    [DataContract]
    public class PackagedApplicationReference : ApplicationReference
    {
        [DataMember]
        public string ApplicationPackageId { get; set; }

        [DataMember]
        public string Version { get; set; }
    }
}
