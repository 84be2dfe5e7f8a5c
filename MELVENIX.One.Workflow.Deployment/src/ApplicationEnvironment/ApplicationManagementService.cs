/*
 * Keeps a local registry of installed applications, inherited from LocalApplicationEnvironment,
 * and, unless auto-deployment is None, pairs it with a PackageManager that fetches packages from a
 * blob repository. The PackageManager receives this object as its application environment, so its
 * checks for installed versions read this same registry. The registry is filled once at
 * construction. DeployApplication rescans it after every download. RemoveApplication rescans it
 * only when files were actually deleted, because PackageManager never updates the registry itself.
 */
using MELVENIX.One.Compute.ApplicationManagement;
using MELVENIX.One.Compute.ApplicationManagement.ApplicationEnvironment;
using MELVENIX.One.Compute.Core.ApplicationInfo;
using MELVENIX.One.Compute.Core.EnvironmentVariables;
using MELVENIX.One.Compute.Core.ServiceContracts;
using System;
using System.Threading.Tasks;

namespace MELVENIX.One.Workflow.Deployment.ApplicationEnvironment
{
    public class ApplicationManagementService : LocalApplicationEnvironment, IApplicationManagementService
    {
        /// <summary>
        /// Null when the option is None; IsUpdateAvailable then returns false and both
        /// DeployApplication and RemoveApplication throw.
        /// </summary>
        private readonly PackageManager packageManager;
        private readonly ILogger logger;
        private readonly string applicationRootDirectory;

        /// <summary>
        /// The first scan blocks on GetAwaiter().GetResult() because a constructor cannot await, so
        /// a scan failure surfaces as the original exception thrown from the constructor.
        /// </summary>
        public ApplicationManagementService(AutoDeployment autoDeploymentOption, string applicationRootDirectory = null, ILogger logger = null)
        {
            this.logger = logger ?? new ConsoleLogger();
            this.applicationRootDirectory = applicationRootDirectory;
            if (autoDeploymentOption != AutoDeployment.None)
            {
                // The PackageManager constructor queries the repository and throws when the
                // container does not exist, so any option other than None needs a reachable
                // repository at construction.
                packageManager = new PackageManager(this.logger, GetApplicationRepositoryUrl(autoDeploymentOption), this, applicationRootDirectory);
            }
            ScanDirectoryForApplicationManifestsAsync(applicationRootDirectory).GetAwaiter().GetResult();
        }

        /// <summary>
        /// True only when the newest remote version is not yet registered locally.
        /// </summary>
        public async Task<bool> IsUpdateAvailable(string applicationId)
        {
            if (packageManager == null) return false;
            return await packageManager.UpdateIsAvailable(applicationId);
        }

        public async Task DeployApplication(string applicationId, string versionId = null)
        {
            if (packageManager == null) throw new InvalidOperationException("Auto-deployment is turned off. Unable to deploy application.");
            var updateInfo = await packageManager.GetApplicationUpdateInfo(applicationId);
            // Returns silently when the asked version is already installed; with none asked, when
            // the newest version is already installed or none exists.
            if (versionId == null ? updateInfo == null : GetApplicationVersionInfo(applicationId, versionId) != null) return;

            // An explicit version id is downloaded from its own blob folder.
            var version = versionId ?? updateInfo.VersionId;
            // For example, versionId "2.1.0" for application "solver" on 64-bit Windows gives
            // "win/x64/solver/2.1.0".
            var deploymentPath = versionId == null ? updateInfo.DeploymentPath : $"{packageManager.GetApplicationReference(applicationId)}/{versionId}";
            await logger.LogInformationAsync(nameof(ApplicationManagementService), $"Deploying version {version} of application {applicationId} to {deploymentPath}...");
            await packageManager.DeployApplication(applicationId, version, deploymentPath);
            // Without this rescan, GetApplicationVersionInfo would not yet report the version just
            // downloaded.
            await ScanDirectoryForApplicationManifestsAsync(applicationRootDirectory);
            await logger.LogInformationAsync(nameof(ApplicationManagementService), "Deployment finished and application registry updated.");
        }

        public async Task RemoveApplication(string applicationId, string versionId = null)
        {
            if (packageManager == null) throw new InvalidOperationException("Auto-deployment is turned off. Unable to remove application.");
            // A version that is not registered returns silently, with nothing logged.
            var applicationVersion = GetApplicationVersionInfo(applicationId, versionId);
            if (applicationVersion == null) return;
            await logger.LogInformationAsync(nameof(ApplicationManagementService), $"Removing version {applicationVersion.VersionId} of application {applicationId}...");
            if (packageManager.RemoveApplication(applicationId, versionId))
                await ScanDirectoryForApplicationManifestsAsync(applicationRootDirectory);
            await logger.LogInformationAsync(nameof(ApplicationManagementService), "Application removed and application registry updated.");
        }

        /// <summary>
        /// Example: Test with the variable unset gives the test URL; None always gives an empty
        /// string, whatever the variable holds.
        /// </summary>
        private static string GetApplicationRepositoryUrl(AutoDeployment autoDeploymentOption)
        {
            // A set OneComputeApplicationRepositoryUrl points every option but None at that repository.
            var repositoryUrl = Environment.GetEnvironmentVariable(EnvironmentVariablesNames.OneComputeApplicationRepositoryUrl);
            if (autoDeploymentOption != AutoDeployment.None && !string.IsNullOrEmpty(repositoryUrl)) return repositoryUrl;
            switch (autoDeploymentOption)
            {
                case AutoDeployment.Development:
                    return "https://dev-packages.example/workerpackages";
                case AutoDeployment.Test:
                    return "https://test-packages.example/workerpackages";
                case AutoDeployment.Release:
                    return "https://release-packages.example/workerpackages";
            }
            // Reached only for None or a value outside the enum; the constructor never calls this
            // with None.
            return string.Empty;
        }

    }
}

namespace MELVENIX.One.Workflow.Deployment
{
    public enum AutoDeployment
    {
        None,
        Development,
        Test,
        Release
    }
}
