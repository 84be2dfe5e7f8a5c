/*
 * Works with application packages in an Azure blob container laid out as
 * os/architecture/application/version/. Listings read prefix items from that hierarchy. The update
 * checks parse version folder names, take the highest, and ask the supplied application
 * environment whether that version is installed. DeployApplication downloads a version's .ocp
 * archives into root/application/version and unzips them there. It then optionally verifies the
 * executable's signature, deleting the folder when verification fails. RemoveApplication deletes
 * the folder that the environment records for a version, so callers must rescan that environment
 * after deploying or removing.
 */
using MELVENIX.One.Compute.ApplicationManagement.ApplicationEnvironment;
using MELVENIX.One.Compute.Core.ApplicationInfo;
using MELVENIX.One.Compute.Core.FlowModel.DataTransfer;
using MELVENIX.One.Compute.Core.ServiceContracts;
using MELVENIX.One.Compute.Core.Worker;
using MELVENIX.One.Compute.StorageLibrary.Azure.FileTransfer;
using MELVENIX.One.Compute.StorageLibrary.Azure.Utilities;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;


namespace MELVENIX.One.Workflow.Deployment
{
    public class PackageManager
    {
        /// <summary>
        /// Only read here, to learn which versions are installed.
        /// </summary>
        private readonly IApplicationEnvironment localApplicationEnvironment;
        private readonly bool checkPackageIntegrityOnDownloads;
        private readonly BlobContainerHelper containerHelper;
        private readonly string packageRepositoryUrl;

        /// <summary>
        /// An empty or malformed repository URL makes new Uri throw before any blob request is
        /// made.
        /// </summary>
        public PackageManager(ILogger logger, string packageRepositoryUrl, IApplicationEnvironment applicationEnvironment, string applicationDeploymentRootDirectory = null, bool checkPackageIntegrityOnDownloads = true)
        {
            this.packageRepositoryUrl = packageRepositoryUrl;
            this.localApplicationEnvironment = applicationEnvironment;
            this.checkPackageIntegrityOnDownloads = checkPackageIntegrityOnDownloads;

            if (applicationDeploymentRootDirectory == null)
            {
                // On Windows this resolves under the user's local application data folder, for
                // example ...\AppData\Local\OneCompute\Applications.
                ApplicationDeploymentRootDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OneCompute", "Applications");
                if (!Directory.Exists(ApplicationDeploymentRootDirectory)) Directory.CreateDirectory(ApplicationDeploymentRootDirectory);
            }
            else
            {
                if (!Directory.Exists(applicationDeploymentRootDirectory)) Directory.CreateDirectory(applicationDeploymentRootDirectory);
                ApplicationDeploymentRootDirectory = applicationDeploymentRootDirectory;
            }
            // Exists sends a request to the container, so construction needs network access to the
            // repository.
            if (!new CloudBlobContainer(new Uri(packageRepositoryUrl)).Exists()) throw new InvalidOperationException("The package repository does not exist.");
            containerHelper = new BlobContainerHelper(logger, new Uri(packageRepositoryUrl));
        }

        public string ApplicationDeploymentRootDirectory { get;}

        /// <summary>
        /// Example: a 64-bit Arm Linux host gives "linux/arm64", matching the top folder names of
        /// the repository.
        /// </summary>
        public string GetCurrentPlatform()
        {
            var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win" :
                            RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux" :
                            "unsupported-os";

            var architecture = RuntimeInformation.OSArchitecture.ToString().ToLower();

            return $"{os}/{architecture}";
        }

        public string GetApplicationReference(string applicationId, string platform = null)
        {
            return $"{platform ?? GetCurrentPlatform()}/{applicationId}";
        }

        /// <summary>
        /// A prefix item such as "win/x64/solver/" becomes one Application.
        /// </summary>
        public async Task<IEnumerable<Application>> ListApplications(string platform = null)
        {
            return (await containerHelper.GetBlobHierarchyItemsAsync(platform ?? GetCurrentPlatform()))
                .Where(p => p.IsPrefix)
                .Select(x => new Application(x));
        }

        public async Task<IEnumerable<string>> ListApplicationVersions(string applicationId)
        {
            // Only prefix items are versions; a plain blob beside them has no Prefix.
            return (await containerHelper.GetBlobHierarchyItemsAsync(GetApplicationReference(applicationId))).Where(p => p.IsPrefix).Select(v =>
            {
                // Prefix "win/x64/solver/2.1.0/" splits into win, x64, solver, 2.1.0 and an empty
                // last item.
                var folders = v.Prefix.Split('/');
                return folders[folders.Length - 2]; // Folder ends with '/', so the last item is version folder.
            });
        }

        public async Task<bool> UpdateIsAvailable(string applicationId)
        {
            // Each folder name must parse as a Version or this throws; with no versions there is
            // no update.
            var latestVersion = (await ListApplicationVersions(applicationId)).Select(v => new Version(v)).Max();
            if (latestVersion == null) return false;
            // The lookup uses the normalized Version text, so a folder named "2.01" is looked up
            // as "2.1".
            var localVersion = localApplicationEnvironment.GetApplicationVersionInfo(applicationId, latestVersion.ToString());
            return localVersion == null;
        }

        /// <summary>
        /// Returns null when no remote versions exist or the newest is already installed; otherwise
        /// its deployment path is the blob folder, for example "win/x64/solver/2.1.0".
        /// </summary>
        public async Task<ApplicationVersionInfo> GetApplicationUpdateInfo(string applicationId)
        {
            var latestVersion = (await ListApplicationVersions(applicationId)).Select(v => new Version(v)).Max();
            if (latestVersion == null) return null;
            if (localApplicationEnvironment.GetApplicationVersionInfo(applicationId, latestVersion.ToString()) != null) return null;

            var versionId = latestVersion.ToString();
            var deploymentPath = $"{GetApplicationReference(applicationId)}/{versionId}";
            return new ApplicationVersionInfo(applicationId, versionId, deploymentPath);
        }

        /// <summary>
        /// Only *.ocp files directly under deploymentPath are selected; they land in
        /// root/applicationId/versionId.
        /// </summary>
        public async Task DeployApplication(string applicationId, string versionId, string deploymentPath)
        {
            var fileTransferService = new BlobStorageFileTransferService();
            var destinationDirectory = Path.Combine(ApplicationDeploymentRootDirectory, applicationId, versionId);
            var fileTransferSpecification = new FileTransferSpecification()
            {
                SourceSpecification = new BlobDirectorySpecification()
                {
                    ContainerUrl = packageRepositoryUrl,
                    Directory = deploymentPath
                },
                DestinationSpecification = new FileSystemDirectorySpecification()
                {
                    Directory = destinationDirectory
                },
                SelectedFiles = new[] { $"{deploymentPath}/*.ocp" }
            };
            await fileTransferService.DownloadFilesAsync(new[] { fileTransferSpecification });

            // Extract files
            ExtractFiles(destinationDirectory);

            // Validate package integrity
            if (checkPackageIntegrityOnDownloads)
            {
                // Any validation failure deletes the whole version directory and rethrows, so a
                // later registry scan finds nothing of the rejected package.
                try
                {
                    ValidatePackageIntegrity(applicationId, versionId, destinationDirectory);
                }
                catch
                {
                    await Console.Error.WriteLineAsync($"The {applicationId}/{versionId} package is invalid.");
                    Directory.Delete(destinationDirectory, true);
                    throw;
                }
                Console.WriteLine($"Package {applicationId}/{versionId} has a valid signature.");
            }
        }

        /// <summary>
        /// Uses the lowercased application id for the lookup. A DeploymentPath that names a file is
        /// reduced to its folder. Returns false when the version is not registered or its folder is
        /// already gone.
        /// </summary>
        public bool RemoveApplication(string applicationId, string versionId)
        {
            var applicationVersion = localApplicationEnvironment.GetApplicationVersionInfo(applicationId.ToLower(), versionId);
            if (applicationVersion == null) return false;
            var applicationPath = File.Exists(applicationVersion.DeploymentPath) ? Path.GetDirectoryName(applicationVersion.DeploymentPath) : applicationVersion.DeploymentPath;
            if (!Directory.Exists(applicationPath)) return false;
            foreach (var file in Directory.EnumerateFiles(applicationPath, "*.*", SearchOption.AllDirectories)) File.Delete(file);
            Directory.Delete(applicationPath, true);
            return true;
        }

        /// <summary>
        /// Takes the first .ocm manifest found anywhere below destinationDirectory and resolves its
        /// ExecutablePath relative to that directory.
        /// </summary>
        private void ValidatePackageIntegrity(string applicationId, string versionId, string destinationDirectory)
        {
            // Get application manifest
            var absoluteManifestPath = Directory.EnumerateFiles(destinationDirectory, "*.ocm", SearchOption.AllDirectories).FirstOrDefault();
            if (absoluteManifestPath == null)
            {
                throw new Exception($"The package {applicationId}/{versionId} contains no manifest and is invalid.");
            }
            var applicationManifest = JsonConvert.DeserializeObject<ApplicationManifest>(File.ReadAllText(absoluteManifestPath));

            // Check that the executable exists
            var executablePath = Path.Combine(destinationDirectory, applicationManifest.ExecutablePath);
            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException($"Invalid application manifest: The executable {executablePath} does not exist.");
            }

            // Validate that the executable has a valid certificate
            var executableCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(executablePath));

            // NoFlag tolerates no chain errors, and revocation is checked online for every
            // certificate in the chain, allowing one minute to fetch revocation data.
            var chain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationFlag = X509RevocationFlag.EntireChain,
                    RevocationMode = X509RevocationMode.Online,
                    UrlRetrievalTimeout = new TimeSpan(0,1,0),
                    VerificationFlags = X509VerificationFlags.NoFlag,
                }
            };
            var certificateIsOk = chain.Build(executableCertificate);
            if (!certificateIsOk)
            {
                throw new Exception($"{executablePath} has an invalid certificate");
            }

            // Validate that the executable is signed with the expected embedded certificate.
            var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            // The certificate must match, byte for byte, the resource named "<assembly
            // name>.melvenix.cer" embedded in this assembly, so a different certificate fails even
            // when it chains to the same trusted root.
            using (var certificateStream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"{assemblyName}.melvenix.cer"))
            {
                var expectedCertificate = new X509Certificate2(new BinaryReader(certificateStream).ReadBytes(10000000));
                if (!expectedCertificate.RawData.SequenceEqual(executableCertificate.RawData))
                {
                    throw new Exception($"The executable {executablePath} has does not have a valid signature.");
                }
            }
        }

        /// <summary>
        /// Only the top level of destinationDirectory is searched. With no archive, nothing is
        /// extracted, and the validation that follows then fails for lack of a manifest.
        /// </summary>
        private void ExtractFiles(string destinationDirectory)
        {
            // Assumption: The destination folder only contains 1 OCP file.
            var fileName = Directory.GetFiles(destinationDirectory, "*.ocp").FirstOrDefault();
            if (fileName == null) return;
            
            // This overload throws when an entry would overwrite a file that already exists in the
            // destination.
            ZipFile.ExtractToDirectory(fileName, destinationDirectory);
        }

        /// <summary>
        /// Example: prefix "win/x64/solver/" gives Os "win", Architecture "x64", Name "solver" and
        /// Platform "win/x64".
        /// </summary>
        public class Application
        {
            public Application(Azure.Storage.Blobs.Models.BlobHierarchyItem blobItem)
            {
                this.Reference = blobItem.Prefix;
                var components = this.Reference.Split('/');
                this.Name = components[components.Length - 2];
                this.Os = components[0];
                this.Architecture = components[1];
                this.Platform = $"{Os}/{Architecture}";
            }

            public string Reference { get; }
            public string Os { get; }
            public string Architecture { get; }
            public string Platform { get; }
            public string Name { get; }
        }
    }
}
