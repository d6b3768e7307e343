namespace FenneRia.Connect.Common.Mutations;

public sealed record MoveItemRequest
{
    public required string DriveId { get; init; }
    public required string ItemId { get; init; }
    public string? TargetFolderId { get; init; }
    /// <summary>
    /// The target may be given by id or by path instead.
    /// </summary>
    public string? TargetPath { get; init; }        // alternative: move into a named folder path
    /// <summary>
    /// DryRun reports the move without performing it.
    /// </summary>
    public bool DryRun { get; init; }
}
