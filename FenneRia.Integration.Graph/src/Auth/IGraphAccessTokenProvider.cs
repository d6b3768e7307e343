namespace FenneRia.Integration.Graph.Auth;

/// <summary>Supplies a bearer token for Microsoft Graph.</summary>
public interface IGraphAccessTokenProvider
{
    Task<string> GetTokenAsync(CancellationToken ct = default);
}
