/*
 * Builds, parses and resolves URIs in the "wri" scheme, where the host carries the repository id
 * and the path is relative to that repository. CreateWorkspaceResourceUri writes the scheme, the
 * id and the path with its leading slashes removed, and TryParse splits them back out. Append
 * joins a relative path onto a base URI; ResourceLocator uses TryParse and Append together.
 */
namespace MELVENIX.One.Compute.Core.ResourceLocation;

public static class WorkspaceResource
{
    private const string Scheme = "wri";

    public static Uri CreateWorkspaceResourceUri(string relativePath, string repositoryId = "")
    {
        if (!Uri.IsWellFormedUriString(relativePath, UriKind.Relative))
            throw new ArgumentException(relativePath + " is not a well-formed relative path");
        var relativePathNoRoot = relativePath.TrimStart('/');
        return new Uri(Scheme + "://" + repositoryId + "/" + relativePathNoRoot);
    }

    public static bool TryParse(
        string workspaceResourceUri,
        out string? repositoryId,
        out string? relativePath)
    {
        // Both outputs are set before any return, so a false result leaves them empty rather than
        // null.
        repositoryId = relativePath = string.Empty;
        if (!Uri.IsWellFormedUriString(workspaceResourceUri, UriKind.Absolute)) return false;

        var uri = new Uri(workspaceResourceUri);
        if (uri.Scheme != Scheme) return false;

        repositoryId = uri.Host;
        // PathAndQuery keeps any query string. The leading slash is removed so the result stays
        // relative.
        relativePath = uri.PathAndQuery.TrimStart('/');
        return true;
    }

    public static bool TryParse(this Uri workspaceResourceUri, out string? repositoryId,
        out string? relativePath)
    {
        // OriginalString keeps escaped characters, which ToString would unescape.
        return TryParse(workspaceResourceUri.OriginalString, out repositoryId, out relativePath);
    }

    public static Uri Append(this Uri uri, string relativePath)
    {
        var uriString = uri.ToString();
        if (uriString.Last() != '/') uriString += "/";

        // An empty relativePath has no first character and leaves the URI as it is.
        uriString += First(relativePath) == '/' ? relativePath.TrimStart('/') : relativePath;
        return new Uri(uriString);
    }

    private static char First(this string s)
    {
        // '\0' stands for an empty string, so the slash test in Append fails and nothing is added.
        return s.Length > 0 ? s[0] : '\0';
    }

    private static char Last(this string s)
    {
        return s[s.Length - 1];
    }
}
