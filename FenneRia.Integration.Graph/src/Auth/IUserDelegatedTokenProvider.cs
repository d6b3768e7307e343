namespace FenneRia.Integration.Graph.Auth;

/// <summary>Supplies a token for a resource that acts for a signed-in user, never app-only.</summary>
public interface IUserDelegatedTokenProvider
{
    Task<string> GetUserDelegatedTokenForResourceAsync(string resourceUri, CancellationToken ct = default);
}
