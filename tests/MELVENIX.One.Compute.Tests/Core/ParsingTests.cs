/*
 * Checks three parsing helpers against literal input. The first is the command-line reader, which
 * turns an argument array into a name-value map with typed lookups. The second is the set of
 * identifier validators. The third is the workspace resource URI, which a resource locator
 * resolves against a home location and registered repositories. xUnit's Assert.Throws matches only
 * the exact exception type, so each refusal test pins the precise type thrown.
 */
using MELVENIX.One.Compute.Core.IdValidation;
using MELVENIX.One.Compute.Core.ResourceLocation;
using Xunit;
using CommandLineParser = MELVENIX.One.Compute.Core.CommandLine.CommandLine;

namespace MELVENIX.One.Compute.Tests.Core;

public class ParsingTests
{
    [Fact]
    public void CommandLineReadsAllForms()
    {
        // Names may start with "-", "--" or "/", and take their value after "=" or ":" or from the
        // next argument. A name followed by another name or by nothing, as with "-flag" and
        // "-last", gets "true", and surrounding quotes are stripped. The repeated "-name" keeps
        // its first value, "value". Values that contain colons, slashes or "=", such as the path
        // and the URL, stay whole.
        var line = new CommandLineParser(["-name", "value", "--long=x", "/slash:y", "-flag", "-quoted", "\"two words\"", "-name", "later",
            "-path", "C:\\data", "--url", "http://host:80/?a=b", "-last"]);
        // Dictionary equality compares key-value pairs, so the order in which the parser stores
        // them does not matter.
        Assert.Equal(new Dictionary<string, string>
        {
            ["name"] = "value", ["long"] = "x", ["slash"] = "y", ["flag"] = "true", ["quoted"] = "two words",
            ["path"] = "C:\\data", ["url"] = "http://host:80/?a=b", ["last"] = "true"
        }, line.Parameters);
    }

    [Fact]
    public void GetValueOverloadsConvertOrFallBack()
    {
        var line = new CommandLineParser(["-s", "text", "-b", "True", "-d", "1.5", "-i", "7", "-e", "utc", "-bad", "nope"]);
        // Each pair reads a present key and then a missing one; the missing one returns the given
        // default.
        Assert.Equal(("text", "dflt"), (line.GetValue("s", "x"), line.GetValue("missing", "dflt")));
        Assert.Equal((true, true), (line.GetValue("b", false), line.GetValue("missing", true)));
        Assert.Equal((1.5, 2.5), (line.GetValue("d", 0.0), line.GetValue("missing", 2.5)));
        Assert.Equal((7, 3), (line.GetValue("i", 0), line.GetValue("missing", 3)));
        // Enum names match regardless of case, so "utc" gives DateTimeKind.Utc; an unknown name or
        // a missing key falls back to the default.
        Assert.Equal(DateTimeKind.Utc, line.GetValue("e", DateTimeKind.Local));
        Assert.Equal(DateTimeKind.Local, line.GetValue("bad", DateTimeKind.Local));
        Assert.Equal(DateTimeKind.Local, line.GetValue("missing", DateTimeKind.Local));
    }

    [Fact]
    public void CommandLineRefusesWhatItCannotRead()
    {
        var line = new CommandLineParser(["-bad", "nope"]);
        // The indexer has no fallback: an absent key throws.
        Assert.Throws<KeyNotFoundException>(() => line["missing"]);
        // Unlike the enum overload, the bool and int overloads throw on text they cannot convert
        // instead of returning the default.
        Assert.Throws<FormatException>(() => line.GetValue("bad", false));
        Assert.Throws<FormatException>(() => line.GetValue("bad", 0));
        // With long as the explicit type argument, the call throws a plain ArgumentException.
        Assert.Throws<ArgumentException>(() => line.GetValue<long>("bad", 0L));
    }

    /// <summary>
    /// BasicIdValidator accepts letters, digits, hyphens and spaces here but refuses "/", "#" and
    /// tabs. The email check refuses an address with no "@" and one with a "+" in the local part.
    /// The GUID check accepts hyphenated lower case and braced upper case without hyphens, but not
    /// a truncated value.
    /// </summary>
    [Theory]
    [InlineData(typeof(BasicIdValidator), "user-1 name", true)]
    [InlineData(typeof(BasicIdValidator), "a/b", false)]
    [InlineData(typeof(BasicIdValidator), "a#b", false)]
    [InlineData(typeof(BasicIdValidator), "tab\there", false)]
    [InlineData(typeof(EmailAddressValidator), "Jane.Doe@example.com", true)]
    [InlineData(typeof(EmailAddressValidator), "jane.example.com", false)]
    [InlineData(typeof(EmailAddressValidator), "jane+x@example.com", false)]
    [InlineData(typeof(GuidValidator), "94fbbe5b-02a4-43f1-a54b-0afda87f112a", true)]
    [InlineData(typeof(GuidValidator), "{94FBBE5B02A443F1A54B0AFDA87F112A}", true)]
    [InlineData(typeof(GuidValidator), "94fbbe5b-02a4-43f1-a54b", false)]
    public void ValidatorsAcceptAndRefuse(Type validatorType, string id, bool valid)
    {
        // Each validator is built through its parameterless constructor; whatever the verdict, the
        // result carries a message and no inner exception.
        var result = ((IIdValidator)Activator.CreateInstance(validatorType)!).Validate(id);
        Assert.Equal(valid, result.IsValid);
        Assert.NotEmpty(result.Message);
        Assert.Null(result.InnerException);
    }

    [Theory]
    [InlineData(typeof(BasicIdValidator), "")]
    [InlineData(typeof(EmailAddressValidator), null)]
    [InlineData(typeof(GuidValidator), "")]
    public void EmptyIdThrows(Type validatorType, string? id)
    {
        var validator = (IIdValidator)Activator.CreateInstance(validatorType)!;
        // Empty text and null alike throw exactly ArgumentException naming the "id" parameter, so
        // null is not reported as ArgumentNullException.
        Assert.Equal("id", Assert.Throws<ArgumentException>(() => validator.Validate(id!)).ParamName);
    }

    [Fact]
    public void BasicIdValidatorRefusesOverlongId()
    {
        // 1024 characters is the longest id accepted; one more is refused.
        Assert.True(new BasicIdValidator().Validate(new string('x', 1024)).IsValid);
        Assert.False(new BasicIdValidator().Validate(new string('x', 1025)).IsValid);
    }

    [Fact]
    public void WorkspaceResourceUriRoundTrips()
    {
        var uri = WorkspaceResource.CreateWorkspaceResourceUri("/dir/file.txt?v=1", "MyRepo");
        Assert.Equal("wri://myrepo/dir/file.txt?v=1", uri.ToString());
        Assert.True(uri.TryParse(out var repository, out var path));
        Assert.Equal(("myrepo", "dir/file.txt?v=1"), (repository, path));

        // Without a repository, the parsed name is the empty string.
        Assert.True(WorkspaceResource.CreateWorkspaceResourceUri("a/b").TryParse(out repository, out path));
        Assert.Equal(("", "a/b"), (repository, path));
        // Percent escapes stay encoded through the round trip.
        Assert.True(WorkspaceResource.CreateWorkspaceResourceUri("my%20file.txt", "repo").TryParse(out repository, out path));
        Assert.Equal(("repo", "my%20file.txt"), (repository, path));
    }

    [Theory]
    [InlineData("http://repo/a")]
    [InlineData("not a uri")]
    public void TryParseRefusesOtherUris(string text)
    {
        // The static overload refuses both a URI with another scheme and text that does not parse
        // as a URI.
        Assert.False(WorkspaceResource.TryParse(text, out _, out _));
    }

    [Theory]
    [InlineData("http://host/base", "x/y.txt")]
    [InlineData("http://host/base/", "/x/y.txt")]
    public void AppendJoinsWithOneSlash(string baseUri, string relative)
    {
        Assert.Equal("http://host/base/x/y.txt", new Uri(baseUri).Append(relative).ToString());
    }

    [Fact]
    public void WorkspaceResourceRefusesBadInput()
    {
        // An absolute URI is refused as a workspace path.
        Assert.Throws<ArgumentException>(() => WorkspaceResource.CreateWorkspaceResourceUri("http://host/x"));
        // Appending an empty path leaves the URI unchanged.
        Assert.Equal(new Uri("http://host/"), new Uri("http://host/").Append(""));
    }

    [Fact]
    public void ResourceLocatorFindsHomeAndRegisteredRepositories()
    {
        var locator = new ResourceLocator("http://home/root/");
        locator.RegisterRepository("Store", "http://store/container");

        // A URI with no repository resolves under the home location.
        Assert.Equal("http://home/root/a/b.txt", locator.LocateResource(WorkspaceResource.CreateWorkspaceResourceUri("a/b.txt")).ToString());
        // A home location without a trailing slash still gets one before the relative path.
        Assert.Equal("file:///tmp/ws/data/in.txt", new ResourceLocator("file:///tmp/ws").LocateResource(WorkspaceResource.CreateWorkspaceResourceUri("data/in.txt")).ToString());
        // Repository names match regardless of case, so "STORE" finds the repository registered as
        // "Store", and the container location gains a slash before the path.
        Assert.Equal("http://store/container/a.txt", locator.LocateResource(new Uri("wri://STORE/a.txt")).ToString());
        Assert.Equal("http://store/container/a.txt", locator.LocateResource(WorkspaceResource.CreateWorkspaceResourceUri("a.txt", "store")).ToString());
    }

    [Fact]
    public void ResourceLocatorRefusesUnknownRepositoriesAndOtherUris()
    {
        var locator = new ResourceLocator("http://home/");
        locator.RegisterRepository("store", "http://store/");
        // An unregistered repository and a non-workspace URI are both refused, even when that URI
        // points inside a registered location.
        Assert.Throws<ArgumentException>(() => locator.LocateResource(new Uri("wri://other/a.txt")));
        Assert.Throws<ArgumentException>(() => locator.LocateResource(new Uri("http://store/a.txt")));
        // Registering a name that differs only in case from an existing one throws.
        Assert.Throws<ArgumentException>(() => locator.RegisterRepository("STORE", "http://elsewhere/"));
    }
}
