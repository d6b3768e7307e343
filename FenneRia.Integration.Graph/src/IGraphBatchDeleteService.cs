namespace FenneRia.Integration.Graph;

/// <summary>
/// Submits batches of Graph <c>DELETE</c> calls and reports progress.
/// </summary>
public interface IGraphBatchDeleteService
{
    /// <summary>
    /// onProgress receives three counts per report; a null callback means no progress reporting.
    /// </summary>
    Task<BatchDeleteResult> DeleteItemsAsync(IReadOnlyList<BatchDeleteItem> items, Func<int, int, int, Task>? onProgress = null, CancellationToken ct = default);
}
