namespace FenneRia.Common.Models.Modules;

/// <summary>
/// The identity of a module package.
/// </summary>
public sealed record ModulePackageIdentity
{
    /// <summary>
    /// The identifier of the module provider which loads the package.
    /// </summary>
    public required string ProviderId { get; init; }

    /// <summary>
    /// The identifier of the module package.
    /// </summary>
    public required string PackageId { get; init; }

    /// <summary>
    /// The version of the module package.
    /// </summary>
    public required Version PackageVersion { get; init; }

    /// <summary>
    /// The operating-system path of the module package, or <see langword="null"/> if the module
    /// package is not installed.
    /// </summary>
    public string? LocalPath { get; init; }

    /// <summary>
    /// The URI of the module package, or <see langword="null"/> if the module package is bundled.
    /// </summary>
    public string? SourceUri { get; init; }

    /// <summary>
    /// The SHA-256 content hash of the module package,
    /// or <see langword="null"/> if the module package is bundled.
    /// </summary>
    public string? ContentHashSha256 { get; init; }
}
