using FenneRia.Services;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services.Remediation;

public interface IArchiveExecutionService
{
    /// <summary>Executes an explicit list of archive decisions.</summary>
    Task<ArchiveRunResult> RunAsync(
        string driveId,
        IReadOnlyCollection<ArchiveCandidate> candidates,
        string runId,
        Action<int, string> onProgress,
        CancellationToken ct);

    /// <summary>Re-attempts just the failed items of a previous run.</summary>
    Task<ArchiveRunResult> RetryAsync(
        string driveId,
        ArchiveRunResult previous,
        string runId,
        Action<int, string> onProgress,
        CancellationToken ct);

    /// <summary>Reverses a prior run.</summary>
    Task<ArchiveRunResult> UndoAsync(
        string driveId,
        string runId,
        CancellationToken ct);
}
