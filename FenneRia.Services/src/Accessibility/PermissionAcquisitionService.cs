using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Accessibility;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Accessibility;

/// <summary>
/// Runs every <see cref="IPermissionSource"/> capable of serving the drive and
/// commits their grants replace-by-drive
/// (<see cref="IPermissionGrantRepository.ReplaceForDrive"/>).
/// The commit happens even if every source returned nothing, so the drive's
/// stale grants are cleared. A source that throws is logged and skipped.
///
/// When no source can serve a drive, no commit happens, so prior grants
/// survive.
/// </summary>
public sealed class PermissionAcquisitionService : IPermissionAcquisitionService
{
    private readonly IEnumerable<IPermissionSource> _sources;
    private readonly IPermissionGrantRepository _repo;
    private readonly ILogger<PermissionAcquisitionService>? _logger;

    public PermissionAcquisitionService(
        IEnumerable<IPermissionSource> sources,
        IPermissionGrantRepository repo,
        ILogger<PermissionAcquisitionService>? logger = null)
    {
        _sources = sources;
        _repo = repo;
        _logger = logger;
    }

    public async Task AcquireForDriveAsync(PermissionAcquisitionContext ctx, CancellationToken ct)
    {
        // Materialized once so CanServe runs a single time per source and the count below matches
        // the sources actually run.
        var capable = _sources.Where(s => s.CanServe(ctx)).ToList();
        if (capable.Count == 0)
        {
            _logger?.LogInformation(
                "No permission source can serve drive {Drive}; skipping acquisition", ctx.DriveId);
            // Returning before the commit is what keeps the drive's prior grants when nothing can
            // serve it.
            return;
        }

        var grants = new List<PermissionGrant>();
        foreach (var source in capable)
        {
            // Checked between sources so cancellation stops before the next source rather than
            // after all of them.
            ct.ThrowIfCancellationRequested();
            try
            {
                grants.AddRange(await source.AcquireAsync(ctx, ct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex, "Permission source {Source} threw for drive {Drive}; continuing",
                    source.Name, ctx.DriveId);
            }
        }

        // Runs even when grants is empty, replacing the drive's grants with nothing, so a drive
        // whose sources all failed or found nothing ends up cleared.
        _repo.ReplaceForDrive(ctx.DriveId, ctx.ScanJobId, ctx.ScannedAt, grants);
        _logger?.LogInformation("Permission acquisition: {Grants} grants from {Sources} source(s) for drive {Drive}",
            grants.Count, capable.Count, ctx.DriveId);
    }
}
