namespace FenneRia.Integration.Graph;

/// <summary>
/// Tenant, app registration and service-account settings for Graph sign-in, bound from the
/// "Graph" configuration section or typed into the service-account form.
/// </summary>
public sealed class GraphOptions
{
    public string TenantId { get; set; } = "";
    public string ClientId { get; set; } = "";

    /// <summary>Secret of the app registration, used for app-only (client-credentials) sign-in.</summary>
    public string ClientSecret { get; set; } = "";

    /// <summary>Service-account user; when empty the sign-in is app-only.</summary>
    public string ServiceAccountUsername { get; set; } = "";
    public string ServiceAccountPassword { get; set; } = "";

    /// <summary>Scopes the Graph token is requested for.</summary>
    public string[] Scopes { get; set; } = ["https://graph.microsoft.com/.default"];
}
