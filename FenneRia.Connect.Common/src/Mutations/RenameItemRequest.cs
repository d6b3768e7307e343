/*
 * Init-only rename request; DriveId, ItemId and NewName are required, DryRun defaults false.
 */
namespace FenneRia.Connect.Common.Mutations;

public sealed record RenameItemRequest
{
    public required string DriveId { get; init; }
    public required string ItemId { get; init; }
    public required string NewName { get; init; }
    public bool DryRun { get; init; }
}
