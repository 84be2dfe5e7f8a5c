using MELVENIX.One.Compute.Core.ApplicationInfo;

namespace MELVENIX.One.Compute.Core.Worker
{
    public interface IApplicationEnvironment
    {
        /// <summary>
        /// Returns null when the application or version is unknown.
        /// </summary>
        ApplicationVersionInfo GetApplicationVersionInfo(string applicationId, string versionId = null);
    }
}
