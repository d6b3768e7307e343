namespace FenneRia.Integration.Graph.Auth;

/// <summary>
/// Supplies a bearer token for another resource than Graph, such as a SharePoint site's REST API
/// (<c>https://{tenant}.sharepoint.com/.default</c>).
/// </summary>
public interface IResourceScopedTokenProvider
{
    Task<string> GetTokenForResourceAsync(string resourceUri, CancellationToken ct = default);
}
