/*
 * Init-only folder creation request; DriveId and Name are required at initialization.
 */
namespace FenneRia.Connect.Common.Mutations;

public sealed record CreateFolderRequest
{
    public required string DriveId { get; init; }
    /// <summary>
    /// Nothing here checks which parent field is set.
    /// </summary>
    public string? ParentFolderId { get; init; }
    public string? ParentPath { get; init; }        // either parent id or parent path
    public required string Name { get; init; }
    public bool DryRun { get; init; }
}
