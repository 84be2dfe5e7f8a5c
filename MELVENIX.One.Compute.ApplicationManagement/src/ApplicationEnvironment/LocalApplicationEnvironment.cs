/*
 * Builds an in-memory catalogue of application versions by recursively scanning directories for
 * .ocm files and parsing each as JSON into an ApplicationManifest. Each manifest becomes an
 * ApplicationVersionInfo whose deployment path is the folder holding the manifest. CreateAsync
 * runs one scan per given directory in order, or scans a default per-user folder when none are
 * given. A later scan merges into the catalogue and replaces the entries whose deployment path
 * lies under the rescanned folder. GetApplicationVersionInfo looks entries up by lowercased
 * application id and returns either an exact version match or the highest parseable version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Composition;
using MELVENIX.One.Compute.Core;
using MELVENIX.One.Compute.Core.DataTransfer;
using MELVENIX.One.Compute.Core.Worker;
using MELVENIX.One.Compute.Core.ApplicationInfo;
using Newtonsoft.Json;

namespace MELVENIX.One.Compute.ApplicationManagement.ApplicationEnvironment
{
    [Export(typeof(IApplicationEnvironment)), Shared]
    public class LocalApplicationEnvironment : IApplicationEnvironment
    {
        public LocalApplicationEnvironment()
        {

        }

        /// <summary>
        /// Keyed by lowercased application id, and each key can hold several versions. It stays
        /// null until a scan reaches an existing directory.
        /// </summary>
        private ILookup<string, ApplicationVersionInfo>? Applications { get; set; }

        public static async Task<LocalApplicationEnvironment> CreateAsync(params string[]? directories)
        {
            LocalApplicationEnvironment applicationEnvironment = new();

            // A null or empty array falls back to one scan of the default folder.
            if ( directories != null && directories.Length > 0 )
            {
                foreach (var directory in directories)
                {
                    await applicationEnvironment.ScanDirectoryForApplicationManifestsAsync(directory);
                }
            }
            else
            {
                await applicationEnvironment.ScanDirectoryForApplicationManifestsAsync();
            }

            return applicationEnvironment;
        }

        public async Task ScanDirectoryForApplicationManifestsAsync(string? directory = null)
        {
            // No asynchronous work happens here, so the scan runs synchronously.
            await Task.CompletedTask;

            if (directory == null)
            {
                // The default location is OneCompute/Applications under the user's local
                // application data folder.
                directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "OneCompute",
                    "Applications");

                if (!Directory.Exists(directory))
                    return;
            }

            // A missing directory leaves the catalogue exactly as it was.
            if (!Directory.Exists(directory))
                return;

            List<ApplicationVersionInfo> applicationList = new();

            // Subfolders are searched too, so one root can hold many application versions.
            var manifestFiles = Directory.EnumerateFiles(directory, "*.ocm", SearchOption.AllDirectories);
            foreach (var file in manifestFiles)
            {
                // An unreadable or malformed manifest is logged as a warning and skipped, so one
                // bad file does not stop the scan.
                try
                {
                    var manifest = JsonConvert.DeserializeObject<ApplicationManifest>(File.ReadAllText(file));

                    if(manifest != null)
                    {
                        var manifestDirectory = Path.GetDirectoryName(file) ?? string.Empty;
                        // A missing or unrecognised type string maps to the enum's default value.
                        ExecutableTypes executableType = manifest.ExecutableType switch
                        {
                            ApplicationManifest.ExecutableTypes.OneComputeApplication => ExecutableTypes.OneComputeApplication,
                            ApplicationManifest.ExecutableTypes.Application => ExecutableTypes.Application,
                            _ => default,
                        };
                        ApplicationVersionInfo applicationVersionInfo = new(
                            manifest.ApplicationId!,
                            manifest.VersionId!,
                            PathUtility.NormalizePath(manifestDirectory),
                            manifest.ExecutablePath!,
                            executableType
                        );

                        applicationList.Add(applicationVersionInfo);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"Exception when reading application manifest file {file}: {ex.Message}");
                }
            }

            if (Applications == null)
            {
                // On the first scan the entries are grouped case-insensitively, so "Solver" and
                // "solver" share one group.
                Applications = applicationList.ToLookup(avi => avi.ApplicationId.ToLower());
            }
            else
            {
                // Lookups are immutable, so existing entries are flattened, merged with the new
                // ones and rebuilt. Entries from the scanned folder are replaced by the new ones.
                var scannedDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var applicationListAll = Applications.SelectMany(g => g)
                    .Where(avi => !(avi.DeploymentPath + Path.DirectorySeparatorChar).StartsWith(scannedDirectory, StringComparison.Ordinal)).ToList();
                // The freshly scanned entries replace the removed ones, and entries from other
                // folders are kept.
                applicationListAll.AddRange(applicationList);

                Applications = applicationListAll.ToLookup(avi => avi.ApplicationId.ToLower());
            }
        }

        public ApplicationVersionInfo? GetApplicationVersionInfo(
            string applicationId,
            string? versionId = null
        )
        {
            // Lowercasing matches the key form used when the lookup was built.
            var application = applicationId.ToLower();
            if (Applications != null && Applications.Contains(application))
            {
                var apps = Applications[application];
                // A requested version must equal the stored string exactly. With duplicates the
                // first match wins, and null is returned if none matches.
                if (!string.IsNullOrEmpty(versionId))
                {
                    return apps.FirstOrDefault(m => m.VersionId == versionId);
                }


                // Otherwise the highest version that parses as System.Version is chosen, so "1.10"
                // beats "1.9". Strings such as "1.0-beta" are ignored, so the result can be null
                // even when entries exist. On a tie the first entry is kept because the comparison
                // is strict.
                ApplicationVersionInfo? maxApp = null;
                Version? maxVersion = null;
                foreach (var app in apps)
                {
                    if (Version.TryParse(app.VersionId, out Version? appVersion))
                    {
                        if (maxVersion == null || appVersion > maxVersion)
                        {
                            maxVersion = appVersion;
                            maxApp = app;
                        }
                    }
                }

                return maxApp;
            }

            // An unknown id, or a catalogue that was never built, gives null.
            return null;
        }
    }
}
