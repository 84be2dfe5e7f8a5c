/*
 * Tests package deployment against a blob container on the local storage emulator and a temporary
 * deployment folder. PackageRepository uploads zipped packages under platform/application/version
 * and writes installed versions to disk. xUnit builds a new test class instance for each test, so
 * each test gets its own container and folder, both deleted on dispose. The package manager tests
 * cover listing, newest-version detection and construction. The service tests drive deploy, remove
 * and update checks through a repository URL placed in an environment variable, and capture
 * console output.
 */
using System.IO.Compression;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using MELVENIX.One.Compute.ApplicationManagement.ApplicationEnvironment;
using MELVENIX.One.Compute.Core.EnvironmentVariables;
using MELVENIX.One.Compute.Core.Worker;
using MELVENIX.One.Workflow.Deployment;
using MELVENIX.One.Workflow.Deployment.ApplicationEnvironment;
using NSubstitute;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Deployment;

/// <summary>A public package repository container on Azurite and a local deployment root, both removed on dispose.</summary>
public class PackageRepository : IDisposable
{
    /// <summary>
    /// A fresh container name for each instance keeps tests from sharing packages.
    /// </summary>
    public readonly BlobContainerClient Container = new("UseDevelopmentStorage=true", "repo-" + Guid.NewGuid());
    public readonly string Root = Path.Combine(Path.GetTempPath(), "deploy-" + Guid.NewGuid());
    /// <summary>
    /// The platform folder that uploads are filed under, taken from the package manager so that its
    /// listings for this platform find them.
    /// </summary>
    public readonly string Platform;

    public PackageRepository()
    {
        // Public read access on blobs lets the code under test read packages without credentials.
        Container.Create(PublicAccessType.BlobContainer);
        // Constructing a package manager also creates Root, as the constructor test shows for a
        // nested folder.
        Platform = new PackageManager(null, Url, Substitute.For<IApplicationEnvironment>(), Root).GetCurrentPlatform();
    }

    public string Url => Container.Uri.ToString();

    /// <summary>
    /// Manifest JSON naming the app, its version, and app.exe as an Application executable.
    /// </summary>
    public static string Manifest(string app, string version) =>
        $"{{\"ApplicationId\":\"{app}\",\"VersionId\":\"{version}\",\"ExecutablePath\":\"{app}.exe\",\"ExecutableType\":\"Application\"}}";

    /// <summary>Uploads platform/app/version/app.ocp: a zip of app.ocm (when wanted) and app.exe.</summary>
    public void Upload(string app, string version, bool withManifest = true)
    {
        // leaveOpen keeps the memory stream usable after the archive is disposed. The archive must
        // be disposed before the upload so that the zip is complete.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            if (withManifest)
                using (var w = new StreamWriter(archive.CreateEntry(app + ".ocm").Open())) w.Write(Manifest(app, version));
            using (var w = new StreamWriter(archive.CreateEntry(app + ".exe").Open())) w.Write("MZ not signed");
        }
        // Rewinds so the upload sends the whole zip rather than starting from its end.
        zip.Position = 0;
        Container.UploadBlob($"{Platform}/{app}/{version}/{app}.ocp", zip);
    }

    /// <summary>Puts an installed version's manifest under root/app/version.</summary>
    public string Install(string app, string version)
    {
        // Matches the root/app/version layout that a registry scan of Root reads.
        var folder = Directory.CreateDirectory(Path.Combine(Root, app, version)).FullName;
        File.WriteAllText(Path.Combine(folder, app + ".ocm"), Manifest(app, version));
        File.WriteAllText(Path.Combine(folder, app + ".exe"), "MZ");
        return folder;
    }

    public void Dispose()
    {
        Container.DeleteIfExists();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}

public class PackageManagerTests : IDisposable
{
    /// <summary>
    /// xUnit creates this class for each test and calls Dispose after it, so each test has a fresh
    /// repository.
    /// </summary>
    private readonly PackageRepository repo = new();

    public void Dispose() => repo.Dispose();

    [Fact]
    public async Task ListsApplicationsAndVersionsOfThisPlatform()
    {
        repo.Upload("alpha", "1.9.0");
        repo.Upload("alpha", "1.10.0");
        repo.Upload("beta", "1.0.0");
        var manager = new PackageManager(null, repo.Url, Substitute.For<IApplicationEnvironment>(), repo.Root);

        var applications = (await manager.ListApplications()).ToList();

        // Each application name comes back once, alphabetically here, and each is tagged with this
        // platform.
        Assert.Equal(["alpha", "beta"], applications.Select(a => a.Name));
        Assert.All(applications, a => Assert.Equal(repo.Platform, a.Platform));
        // Order() makes the check independent of the order in which versions are listed.
        Assert.Equal(["1.10.0", "1.9.0"], (await manager.ListApplicationVersions("alpha")).Order());
    }

    [Fact]
    public async Task OffersTheNewestVersionUntilItIsInstalled()
    {
        repo.Upload("alpha", "1.9.0");
        repo.Upload("alpha", "1.10.0");
        var registry = new LocalApplicationEnvironment();
        var manager = new PackageManager(null, repo.Url, registry, repo.Root);

        // The registry is empty, so any uploaded version counts as an update.
        Assert.True(await manager.UpdateIsAvailable("alpha"));
        var info = await manager.GetApplicationUpdateInfo("alpha");
        // 1.10.0 wins over 1.9.0, so versions are compared numerically: compared as plain strings,
        // "1.9.0" would rank higher. DeploymentPath is the blob folder platform/alpha/1.10.0.
        Assert.Equal(("alpha", "1.10.0", $"{repo.Platform}/alpha/1.10.0"), (info.ApplicationId, info.VersionId, info.DeploymentPath));

        repo.Install("alpha", "1.10.0");
        // The manager sees the installed version only after the registry rescans Root.
        await registry.ScanDirectoryForApplicationManifestsAsync(repo.Root);

        Assert.False(await manager.UpdateIsAvailable("alpha"));
        Assert.Null(await manager.GetApplicationUpdateInfo("alpha"));
        // An unknown application gives null info and no update, not an error.
        Assert.Null(await manager.GetApplicationUpdateInfo("unknown"));
        Assert.False(await manager.UpdateIsAvailable("unknown"));
    }

    [Fact]
    public void ConstructorCreatesTheRootAndRefusesAMissingRepository()
    {
        var root = Path.Combine(repo.Root, "nested", "root");
        var environment = Substitute.For<IApplicationEnvironment>();

        // The constructor creates any missing parent folders of the deployment root.
        Assert.Equal(root, new PackageManager(null, repo.Url, environment, root).ApplicationDeploymentRootDirectory);
        Assert.True(Directory.Exists(root));
        // Anonymous requests to a missing container fail authentication in Azurite, so an account SAS lets Exists() answer.
        var sas = new BlobServiceClient("UseDevelopmentStorage=true").GenerateAccountSasUri(AccountSasPermissions.Read, DateTimeOffset.UtcNow.AddHours(1), AccountSasResourceTypes.All).Query;
        Assert.Throws<InvalidOperationException>(() => new PackageManager(null, repo.Url + "-missing" + sas, environment, root));
    }
}

/// <summary>
/// Shares the "Environment" collection with the logging tests so xUnit runs them one at a time,
/// since both change process-wide state.
/// </summary>
[Collection("Environment")]
public class ApplicationManagementServiceTests : IDisposable
{
    private readonly PackageRepository repo = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this reads the variable's value
    /// before the test sets it.
    /// </summary>
    private readonly string? savedUrl = Environment.GetEnvironmentVariable(EnvironmentVariablesNames.OneComputeApplicationRepositoryUrl);

    /// <summary>
    /// The service is given no repository URL, so this variable is what points it at the test
    /// container.
    /// </summary>
    public ApplicationManagementServiceTests() =>
        Environment.SetEnvironmentVariable(EnvironmentVariablesNames.OneComputeApplicationRepositoryUrl, repo.Url);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(EnvironmentVariablesNames.OneComputeApplicationRepositoryUrl, savedUrl);
        repo.Dispose();
    }

    /// <summary>
    /// Console writers are process-wide. They are restored in finally even when the action throws,
    /// and the captured text is read only after restoring.
    /// </summary>
    private static async Task<(string Out, string Error)> CaptureConsole(Func<Task> action)
    {
        TextWriter savedOut = Console.Out, savedError = Console.Error;
        StringWriter output = new(), error = new();
        Console.SetOut(output);
        Console.SetError(error);
        try { await action(); }
        finally
        {
            Console.SetOut(savedOut);
            Console.SetError(savedError);
        }
        return (output.ToString(), error.ToString());
    }

    [Fact]
    public async Task IsUpdateAvailableFollowsTheRepositoryUnlessDeploymentIsOff()
    {
        repo.Upload("alpha", "1.0.0");

        // With Development deployment the service checks the repository; with None it reports no
        // update even though one exists.
        Assert.True(await new ApplicationManagementService(AutoDeployment.Development, repo.Root).IsUpdateAvailable("alpha"));
        Assert.False(await new ApplicationManagementService(AutoDeployment.None, repo.Root).IsUpdateAvailable("alpha"));
    }

    /// <summary>
    /// Cases: newest 1.1.0 with a manifest, newest without one, the given 1.0.0, and 1.0.0 while
    /// 1.1.0 is already installed.
    /// </summary>
    [Theory]
    [InlineData(true, null)]
    [InlineData(false, null)]
    [InlineData(true, "1.0.0")]
    [InlineData(true, "1.0.0", true)]
    public async Task DeployDownloadsAndUnpacksTheNewestOrGivenPackageThenTheSignatureCheckRefusesIt(bool withManifest, string? versionId, bool newestInstalled = false)
    {
        repo.Upload("alpha", "1.0.0");
        repo.Upload("alpha", "1.1.0", withManifest);
        if (newestInstalled) repo.Install("alpha", "1.1.0");
        var service = new ApplicationManagementService(AutoDeployment.Test, repo.Root);
        Exception? refusal = null;
        // A null version deploys the newest, 1.1.0, with 1.0.0 as the other; a given version
        // deploys 1.0.0, with 1.1.0 as the other.
        var (version, other) = versionId == null ? ("1.1.0", "1.0.0") : ("1.0.0", "1.1.0");

        // Record.ExceptionAsync captures the refusal instead of throwing it, so the console text
        // can still be checked.
        var (output, error) = await CaptureConsole(async () =>
            refusal = await Record.ExceptionAsync(() => service.DeployApplication("alpha", versionId)));

        // With a manifest the check gets as far as the unpacked executable's signature, which Linux cannot read;
        // without one it stops at the missing manifest. Either way the download and unpacking ran first.
        if (withManifest) Assert.IsType<System.Security.Cryptography.CryptographicException>(refusal);
        else Assert.Contains("contains no manifest", refusal!.Message);
        Assert.Contains($"INFO: Deploying version {version} of application alpha to {repo.Platform}/alpha/{version}...", output);
        // The download goes from the package's blob path into root/alpha/version/alpha.ocp.
        Assert.Contains($"Download succeeded. '/devstoreaccount1/{repo.Container.Name}/{repo.Platform}/alpha/{version}/alpha.ocp' -> '{Path.Combine(repo.Root, "alpha", version, "alpha.ocp")}'", output);
        // Only the chosen version's package is downloaded.
        Assert.DoesNotContain($"{other}/alpha.ocp", output);
        Assert.Contains($"The alpha/{version} package is invalid.", error);
        // The refused package's folder is removed, while the other version's folder exists only if
        // it was installed beforehand.
        Assert.False(Directory.Exists(Path.Combine(repo.Root, "alpha", version)));
        Assert.Equal(newestInstalled, Directory.Exists(Path.Combine(repo.Root, "alpha", other)));
    }

    [Fact]
    public async Task RemoveDeletesTheInstalledVersionAndRescansTheRegistry()
    {
        var folder = repo.Install("gamma", "2.0.0");
        var service = new ApplicationManagementService(AutoDeployment.Release, repo.Root);
        // The service scans Root when it is constructed, so an already installed application is
        // found without naming its version.
        Assert.Equal(folder, service.GetApplicationVersionInfo("gamma")!.DeploymentPath);
        repo.Install("delta", "1.0.0"); // visible only after a rescan

        var (output, _) = await CaptureConsole(() => service.RemoveApplication("gamma", "2.0.0"));

        Assert.False(Directory.Exists(folder));
        Assert.Null(service.GetApplicationVersionInfo("gamma", "2.0.0"));
        // delta is found now, which shows that removal also rescanned Root.
        Assert.NotNull(service.GetApplicationVersionInfo("delta"));
        Assert.Contains("INFO: Removing version 2.0.0 of application gamma...", output);
        Assert.Contains("INFO: Application removed and application registry updated.", output);
    }

    [Fact]
    public async Task DeployAndRemoveThrowWhenDeploymentIsOff()
    {
        repo.Upload("alpha", "1.0.0");
        repo.Install("gamma", "2.0.0");
        var service = new ApplicationManagementService(AutoDeployment.None, repo.Root);

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeployApplication("alpha"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RemoveApplication("gamma"));
        // The refused removal leaves the installed folder in place.
        Assert.True(Directory.Exists(Path.Combine(repo.Root, "gamma", "2.0.0")));
    }
}
