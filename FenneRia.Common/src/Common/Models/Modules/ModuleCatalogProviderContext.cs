namespace FenneRia.Common.Models.Modules;

/// <summary>
/// What the host tells a module catalog provider when it asks for entries.
/// </summary>
public sealed record ModuleCatalogProviderContext
{
    /// <summary>
    /// The host's platform version; modules whose MinPlatformVersion is above it are left out.
    /// </summary>
    public required Version PlatformVersion { get; init; }
}
