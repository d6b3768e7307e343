namespace FenneRia.Services.Services.Accessibility;

/// <summary>
/// Everything the remediation worker needs to look up the per-file snapshot for one
/// pending permission row.
/// </summary>
/// <remarks>
/// <b>DriveId may be empty:</b> it defaults to <c>""</c> for rows that are keyed by
/// library rather than by drive.
/// </remarks>
public sealed record PermissionAcquisitionContext
{
    public string DriveId { get; init; } = "";

    /// <summary>
    /// SiteId and ListId are nullable, so a lookup must cope when either is absent.
    /// </summary>
    public string? SiteId { get; init; }

    public string? ListId { get; init; }

    public string SiteWebUrl { get; init; }

    public string ScanJobId { get; init; }

    /// <summary>
    /// Left unset, ScannedAt is DateTimeOffset.MinValue rather than null.
    /// </summary>
    public System.DateTimeOffset ScannedAt { get; init; }
}
