using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// How <see cref="IFileTransferService.DownloadAsync"/> writes a materialized work list: what to
/// do with a file already at the destination, which destinations a resumed run already finished,
/// the total to show, the root every destination must stay inside, and where per-item outcomes go.
/// The download job and the sync engine each build it in their own terms.
/// </summary>
public sealed class DownloadSinkOptions
{
    /// <summary>The download job's form: the checkpoint's finished paths and the whole plan's size.</summary>
    public DownloadSinkOptions(
        DownloadConflictResolution Resolution,
        IReadOnlyList<string>? ResumePaths,
        int Total,
        string? DestRootForCheckpoint,
        Action<TransferItemFailure>? ReportItem)
    {
        ConflictResolution = Resolution;
        CompletedPaths = ResumePaths;
        TotalExpected = Total;
        DestRoot = DestRootForCheckpoint;
        OnItemFailed = ReportItem;
    }

    /// <summary>The sync engine's form: every item's outcome, success included, is reported back.</summary>
    public DownloadSinkOptions(
        DownloadConflictResolution Resolution,
        IReadOnlyCollection<string>? Conflicts,
        int TotalItems,
        string? DestinationPath,
        Action<TransferItemFailure>? OnItemFailed,
        Action<TransferItemSuccess>? OnItemSucceeded)
    {
        ConflictResolution = Resolution;
        this.Conflicts = Conflicts;
        TotalExpected = TotalItems;
        DestRoot = DestinationPath;
        this.OnItemFailed = OnItemFailed;
        this.OnItemSucceeded = OnItemSucceeded;
    }

    /// <summary>What happens to a file already at the destination; only Skip leaves it alone.</summary>
    public DownloadConflictResolution ConflictResolution { get; }

    /// <summary>Destinations finished by earlier runs of the same job; null on a fresh run.</summary>
    public IReadOnlyCollection<string>? CompletedPaths { get; }

    /// <summary>Number of <see cref="CompletedPaths"/>, which the success count starts from.</summary>
    public int AlreadyCompleted => CompletedPaths?.Count ?? 0;

    /// <summary>Items in the whole transfer, finished ones included; 0 or less means the work list's size.</summary>
    public int TotalExpected { get; }

    /// <summary>Root every destination must resolve inside; null skips the containment check.</summary>
    public string? DestRoot { get; }

    /// <summary>Paths the caller held back for a decision; they are not in the work list.</summary>
    public IReadOnlyCollection<string>? Conflicts { get; }

    /// <summary>Called once for each item that failed or was skipped.</summary>
    public Action<TransferItemFailure>? OnItemFailed { get; }

    /// <summary>Called once for each item written.</summary>
    public Action<TransferItemSuccess>? OnItemSucceeded { get; }
}
