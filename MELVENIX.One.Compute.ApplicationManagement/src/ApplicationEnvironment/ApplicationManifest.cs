/*
 * Describes one application version as read from a manifest file: its id, version, executable path
 * and executable type, where the type is one of two string constants.
 */
using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.ApplicationManagement.ApplicationEnvironment
{
    [DataContract]
    public class ApplicationManifest
    {
        public static class ExecutableTypes
        {
            public const string Application = "Application";
            public const string OneComputeApplication = "OneComputeApplication";
        }

        [DataMember]
        public string? ApplicationId { get; set; }
        [DataMember]
        public string? VersionId { get; set; }
        [DataMember]
        public string? ExecutablePath { get; set; }
        [DataMember]
        public string? ExecutableType { get; set; }
    }
}
