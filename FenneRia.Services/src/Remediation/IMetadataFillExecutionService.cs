using Microsoft.Graph.Models;
using FenneRia.Services;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services.Remediation;

public interface IMetadataFillExecutionService
{
    /// <summary>
    /// Writes only the approved keys. Nothing else is touched.
    /// </summary>
    Task<MetadataFillRunResult> RunAsync(
        string driveId,
        string scopePath,
        IReadOnlyCollection<string> approvedKeys,
        string runId,
        CancellationToken ct,
        IReadOnlyCollection<string> excludedKeys = null);

    /// <summary>
    /// Reverses a fill run. Diff-guarded: a value a person has since changed is left
    /// untouched and reported as changed-since.
    /// </summary>
    Task<MetadataFillRunResult> UndoAsync(
        string driveId,
        string runId,
        CancellationToken ct);
}
