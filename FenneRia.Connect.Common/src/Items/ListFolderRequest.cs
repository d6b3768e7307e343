/*
 * Describes a paged listing of one folder in a required drive.
 */
using System.Text.Json.Serialization;

namespace FenneRia.Connect.Common.Items;

public sealed record ListFolderRequest
{
    public required string DriveId { get; init; }

    public string? FolderId { get; init; }

    public string? Path { get; init; }

    /// <summary>
    /// Page defaults to a PageRequest built from Limits.DefaultFolderPageLimit.
    /// </summary>
    public PageRequest Page { get; init; } = new(Limits.DefaultFolderPageLimit);
}
