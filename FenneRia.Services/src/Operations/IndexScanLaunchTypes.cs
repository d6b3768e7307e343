using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

#pragma warning disable
/// <summary>
/// This mirrors ComparisonAcquisitionKind, but the names differ (RootDeltaScan vs RootDelta) and it
/// has no ExplicitBulkFallback. Mapping between the two cannot go by name.
/// </summary>
public enum IndexScanAcquisitionKind
{
    CurrentIndex,
    ExactScopedScan,
    AncestorScopedScan,
    RootScan,
    RootDeltaScan,
    ScopedRecursiveScan,
}

/// <summary>
/// Settled argument bag for <see cref="OperationsLaunchService.StartIndexScanAsync"/>. Targeting
/// and behavior knobs travel together so a launcher (desktop pipeline, machine boundary) hands one
/// value object and the dispatcher boundary has an exact argument set.
/// <para>
/// <b>Scope omission semantics:</b> <paramref name="ScopeFolderId"/>/<paramref name="ScopePath"/>
/// omitted (<c>ScopeFolderId = "root"</c>, <see langword="null"/> <paramref name="ScopePath"/>)
/// preserves drive-root discovery behavior. A non-root <paramref name="ScopeFolderId"/>
/// selects target-scoped acquisition; <paramref name="ScopePath"/> alone selects path-scoped
/// acquisition.
/// </para>
/// </summary>
/// <param name="SiteId">Optional known site id for live/site-scoped acquisition label evidence.</param>
/// <param name="SiteName">Optional known site name/web URL for live/site-scoped acquisition label evidence.</param>
/// <param name="ListId">Optional known document-library list id for live/site-scoped acquisition evidence.</param>
/// <param name="LibraryName">Optional known document-library display name for live/site-scoped acquisition evidence.</param>
public sealed record IndexScanRequest(
    string DriveId,
    string ScopeFolderId = "root",
    string? ScopePath = null,
    bool ForceRefresh = false,
    bool Silent = true,
    string? SiteId = null,
    string? SiteName = null,
    string? ListId = null,
    string? LibraryName = null);

/// <summary>
/// Settled observation wrapper for <see cref="OperationsLaunchService.StartIndexScanAsync"/>. The
/// summary <see cref="ScanDispatchOutcome"/> is the only control-flow input; the substrate IDs and
/// the resolved acquisition observation ride along for logs/tests without leaking substrate
/// internals across the seam.
/// </summary>
public sealed record IndexScanDispatchReceipt(
    ScanDispatchOutcome Outcome,
    string JobId,
    JobDispatchDisposition Disposition,
    IndexScanAcquisitionKind AcquisitionKind,
    string EffectiveScopeFolderId,
    string? EffectiveScopePath);

/// <summary>
/// Settled hit wrapper for <see cref="OperationsLaunchService.FindLocalContentIndexBackedAsync"/>:
/// the full path of the locally indexed content and the provider that reported it.
/// </summary>
public sealed record LocalContentHit(string FullPath, string? Provider);
#pragma warning restore
