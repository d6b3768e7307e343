namespace FenneRia.Services.Services.Operations;

/// <summary>
/// The outcome of a permanent delete: counts, one result per item, and the first failure's text.
/// </summary>
public sealed record PurgeItemsResponse(int ItemsPurged, int ItemsFailed, string? ErrorMessage, List<PurgeItemResult> Results);

/// <summary>Whether one recycle-bin item was deleted for good, and why not.</summary>
public sealed record PurgeItemResult(string ItemId, bool Success, string? Error);
