namespace FenneRia.Integration.Graph;

/// <summary>One drive item to delete in a Graph <c>$batch</c>.</summary>
public sealed record BatchDeleteItem(string DriveId, string ItemId);

/// <summary>Outcome of a batched delete: counts, per-item errors and the ids that were deleted.</summary>
public sealed class BatchDeleteResult
{
    public int Deleted { get; init; }
    public int Failed { get; init; }
    public List<string> Errors { get; init; } = new();
    public List<string> DeletedItemIds { get; init; } = new();
}
