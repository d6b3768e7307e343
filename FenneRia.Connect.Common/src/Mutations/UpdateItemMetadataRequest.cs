/*
 * Describes a metadata change for one drive item, with new values given as string name-value
 * pairs.
 */
using System.Diagnostics.CodeAnalysis;

namespace FenneRia.Connect.Common.Mutations;

public sealed record UpdateItemMetadataRequest
{
    public required string DriveId { get; init; }
    public required string ItemId { get; init; }
    public required IReadOnlyDictionary<string, string> Fields { get; init; }
    public bool DryRun { get; init; }
}
