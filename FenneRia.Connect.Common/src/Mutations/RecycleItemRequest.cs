/*
 * Init-only request naming a drive item; DryRun defaults to false.
 */
namespace FenneRia.Connect.Common.Mutations;

public sealed record RecycleItemRequest
{
    public required string DriveId { get; init; }
    public required string ItemId { get; init; }
    public bool DryRun { get; init; }
}
