/*
 * Resolves workspace resource URIs to real URIs. A reference with an empty repository id resolves
 * against the home repository given at construction, and any other against a repository registered
 * earlier. Ids are lowercased both when registering and when looking up, so matching ignores case,
 * and registration must happen before lookup.
 */
namespace MELVENIX.One.Compute.Core.ResourceLocation;

public class ResourceLocator : IResourceLocator
{
    private readonly Uri homeUri;
    private readonly Dictionary<string, Uri> repositories;

    public ResourceLocator(string homeRepository)
    {
        homeUri = new Uri(homeRepository);
        repositories = new Dictionary<string, Uri>();
    }

    public Uri LocateResource(Uri workspaceResourceUri)
    {
        // Any URI that is not well formed or does not use the workspace scheme is rejected here.
        if (!WorkspaceResource.TryParse(workspaceResourceUri, out var repositoryId, out var relativePath))
            throw new ArgumentException($"{workspaceResourceUri} is not a valid workspace resource reference.");

        if (string.IsNullOrEmpty(repositoryId)) return WorkspaceResource.Append(homeUri, relativePath);

        // Stored lowercased
        var repositoryIdLower = repositoryId!.ToLower();

        if (!repositories.TryGetValue(repositoryIdLower, out var repositoryUri))
            throw new ArgumentException("Repository " + repositoryId + " not registered.");

        return WorkspaceResource.Append(repositoryUri, relativePath);
    }

    public void RegisterRepository(string repositoryId, string repositoryUri)
    {
        // Repository ID must up held at lower case so there's no ambiguity in repository IDs
        var repositoryIdLower = repositoryId.ToLower();
        // An id that differs only in case from a registered one counts as a duplicate; for
        // example, "Repo" after "repo" throws.
        if (repositories.ContainsKey(repositoryIdLower))
            throw new ArgumentException("Repository " + repositoryId + " already registered");

        repositories.Add(repositoryIdLower, new Uri(repositoryUri));
    }
}
