/*
 * Extends application environment lookups with asynchronous operations to check for updates and to
 * deploy or remove an application, optionally a specific version.
 */
using System.Threading.Tasks;
using MELVENIX.One.Compute.Core.Worker;

namespace MELVENIX.One.Compute.ApplicationManagement
{
    public interface IApplicationManagementService : IApplicationEnvironment
    {
        Task<bool> IsUpdateAvailable(string applicationId);
        Task DeployApplication(string applicationId, string? versionId = null);
        Task RemoveApplication(string applicationId, string? versionId = null);
    }
}
