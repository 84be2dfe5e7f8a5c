/*
 * Holds one application version's ids, deployment folder, executable path and executable kind, all
 * fixed at construction. A null or empty executable path leaves ExecutablePath null, and an
 * absolute one is kept unchanged.
 */
using System;
using System.IO;

using MELVENIX.One.Compute.Core.DataTransfer;

namespace MELVENIX.One.Compute.Core.ApplicationInfo
{
    public class ApplicationVersionInfo
    {
        public const string DefaultVersion = null;

        public ApplicationVersionInfo(string applicationId, string versionId, string deploymentPath, string executablePath = null, ExecutableTypes executableType = ExecutableTypes.Unknown)
        {
            ApplicationId = applicationId;
            VersionId = versionId;
            DeploymentPath = deploymentPath;

            if (!string.IsNullOrEmpty(executablePath))
            {
                if (PathUtility.IsAbsolutePath(executablePath))
                {
                    ExecutablePath = executablePath;
                }
                else
                {
                    // A relative executable path is joined to the deployment folder, or to the
                    // working directory when DeploymentPath is null, and then converted to a local
                    // path. For example, C:\apps\v1 with bin\run.exe gives C:\apps\v1\bin\run.exe.
                    // If the joined path is still not absolute, NormalizePath throws
                    // ArgumentException.
                    ExecutablePath = PathUtility.NormalizePath(Path.Combine(DeploymentPath ?? Environment.CurrentDirectory, executablePath));
                }
            }

            ExecutableType = executableType;
        }

        public string ApplicationId { get; }
        public string VersionId { get; }
        public string DeploymentPath { get; }
        public string ExecutablePath { get; }
        public ExecutableTypes ExecutableType { get; }
    }
}
