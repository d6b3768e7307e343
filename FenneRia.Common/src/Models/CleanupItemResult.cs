namespace FenneRia.Models;

/// <summary>
/// The outcome for one item in a completed cleanup or reclaim batch.
/// </summary>
public sealed record CleanupItemResult(
    /// <summary>Graph item id of the node the batch addressed.</summary>
    string ItemId,

    /// <summary>The item type.</summary>
    string Type,

    /// <summary>The field the update addressed.</summary>
    string Field,

    bool Succeeded,

    /// <summary>The renderable cause.</summary>
    string Reason);
