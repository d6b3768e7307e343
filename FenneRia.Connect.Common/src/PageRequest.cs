namespace FenneRia.Connect.Common;

public sealed record PageRequest(
    int Limit,
    /// <summary>Opaque continuation token from a previous <see cref="PageInfo.NextCursor"/>.</summary>
    string? Cursor = null);

/// <summary>
/// Returned counts items in this page; TotalMatched counts all matches and can exceed it.
/// </summary>
public sealed record PageInfo(int Returned, int TotalMatched, string? NextCursor);
