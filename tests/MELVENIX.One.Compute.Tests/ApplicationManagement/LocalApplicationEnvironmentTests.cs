/*
 * Tests that LocalApplicationEnvironment builds its application index by scanning folders for
 * app.ocm JSON manifests. Each test writes manifests under its own temp root, creates the
 * environment over one or more folders, and then queries GetApplicationVersionInfo by id and an
 * optional version. Together the tests fix the lookup rules: ids match without regard to case,
 * versions match exactly, and the latest version is chosen by parsed value. They also fix how the
 * ExecutableType string maps to the enum and how a rescan replaces what came from its folder.
 * Dispose removes the temp root.
 */
using MELVENIX.One.Compute.ApplicationManagement.ApplicationEnvironment;
using MELVENIX.One.Compute.Core.ApplicationInfo;
using Newtonsoft.Json;
using Xunit;

namespace MELVENIX.One.Compute.Tests.ApplicationManagement;

public class LocalApplicationEnvironmentTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the Guid gives every test a separate root that
    /// Dispose can delete whole.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "oc-apps-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(root))
            Directory.Delete(root, true);
    }

    /// <summary>
    /// The nullable parameters let a test write a manifest with a missing id, version, executable
    /// or type. The returned folder is what the tests compare with DeploymentPath.
    /// </summary>
    private string Manifest(string folder, string? id, string? version, string? exe = "bin/run", string? type = "Application")
    {
        var dir = Path.Combine(root, folder);
        Directory.CreateDirectory(dir);
        var manifest = new ApplicationManifest { ApplicationId = id, VersionId = version, ExecutablePath = exe, ExecutableType = type };
        File.WriteAllText(Path.Combine(dir, "app.ocm"), JsonConvert.SerializeObject(manifest));
        return dir;
    }

    [Fact]
    public async Task ScansFoldersAndFindsApplicationVersions()
    {
        // "1.9" sorts after "1.10" as a string. Expecting 1.10 as the latest proves that versions
        // are compared as parsed numbers.
        var v19 = Manifest("a/solver/1.9", "Solver", "1.9", type: "OneComputeApplication");
        var v110 = Manifest("a/solver/1.10", "Solver", "1.10", type: "OneComputeApplication");
        var viewer = Manifest("b/deep/viewer", "Viewer", "2.0");
        // A malformed .ocm file next to good manifests must not stop the scan from finding them.
        File.WriteAllText(Path.Combine(root, "a", "broken.ocm"), "{ not json");

        // The "missing" folder does not exist and creation still succeeds. "b" holds its manifest
        // two levels down, so the scan goes into nested folders.
        var env = await LocalApplicationEnvironment.CreateAsync(
            Path.Combine(root, "a"), Path.Combine(root, "missing"), Path.Combine(root, "b"));

        // The upper-case id finds the app registered as "Solver", so id lookup ignores case.
        var latest = env.GetApplicationVersionInfo("SOLVER");
        Assert.Equal("1.10", latest!.VersionId);
        Assert.Equal(v110, latest.DeploymentPath);
        // The manifest's relative "bin/run" is resolved against the deployment folder.
        Assert.Equal(Path.Combine(v110, "bin", "run"), latest.ExecutablePath);
        Assert.Equal(ExecutableTypes.OneComputeApplication, latest.ExecutableType);
        Assert.Equal(v19, env.GetApplicationVersionInfo("solver", "1.9")!.DeploymentPath);

        var viewerInfo = env.GetApplicationVersionInfo("viewer");
        Assert.Equal(Path.Combine(viewer, "bin", "run"), viewerInfo!.ExecutablePath);
        Assert.Equal(ExecutableTypes.Application, viewerInfo.ExecutableType);
        Assert.Null(env.GetApplicationVersionInfo("unknown"));
    }

    [Theory]
    [InlineData("OneComputeApplication", ExecutableTypes.OneComputeApplication)]
    [InlineData("Application", ExecutableTypes.Application)]
    [InlineData("application", ExecutableTypes.Unknown)]
    [InlineData(null, ExecutableTypes.Unknown)]
    public async Task ExecutableTypeMatchesManifestStringExactly(string? type, ExecutableTypes expected)
    {
        Manifest("x", "App", "1.0", type: type);
        var env = await LocalApplicationEnvironment.CreateAsync(root);
        Assert.Equal(expected, env.GetApplicationVersionInfo("app")!.ExecutableType);
    }

    [Fact]
    public async Task VersionRulesExactCaseSensitiveAndParseableOnly()
    {
        // "1.0-beta" and "V2" do not parse as versions, so "Pre" has no latest version. The exact
        // lookup of "V2" still works, but "v2" does not.
        Manifest("p/1", "Pre", "1.0-beta");
        Manifest("p/2", "Pre", "V2");
        Manifest("q/1", "Tool", "2.0");
        Manifest("q/2", "Tool", "2.0.0.1");
        var env = await LocalApplicationEnvironment.CreateAsync(root);

        Assert.Null(env.GetApplicationVersionInfo("pre"));
        Assert.Equal("V2", env.GetApplicationVersionInfo("pre", "V2")!.VersionId);
        Assert.Null(env.GetApplicationVersionInfo("pre", "v2"));
        Assert.Equal("2.0.0.1", env.GetApplicationVersionInfo("tool")!.VersionId);
        Assert.Equal("2.0", env.GetApplicationVersionInfo("tool", "2.0")!.VersionId);
    }

    [Fact]
    public async Task LaterScansMergeAndARescanReplacesWhatCameFromItsFolder()
    {
        Manifest("first/app", "First", "1.0");
        var env = await LocalApplicationEnvironment.CreateAsync(Path.Combine(root, "first"));
        // A null executable path in the manifest is read back as a null ExecutablePath.
        var other = Manifest("later/app", "Later", "3.0", exe: null);

        await env.ScanDirectoryForApplicationManifestsAsync(Path.Combine(root, "later"));

        var later = env.GetApplicationVersionInfo("later");
        Assert.Equal(other, later!.DeploymentPath);
        Assert.Null(later.ExecutablePath);

        // Deleting the 3.0 folder and rescanning "later" drops 3.0 and brings in 2.0. Entries from
        // the separately scanned "first" folder stay.
        Directory.Delete(other, true);
        Manifest("later/next", "Later", "2.0");
        await env.ScanDirectoryForApplicationManifestsAsync(Path.Combine(root, "later"));

        Assert.Null(env.GetApplicationVersionInfo("later", "3.0"));
        Assert.Equal("2.0", env.GetApplicationVersionInfo("later")!.VersionId);
        Assert.NotNull(env.GetApplicationVersionInfo("first"));
    }
}
