/*
 * Defines the input and reply shapes for copying one drive item; the destination folder, path and
 * new name are all optional.
 */
using System.Diagnostics.CodeAnalysis;

namespace FenneRia.Connect.Common.Mutations;

public sealed record CopyItemRequest
{
    /// <summary>
    /// Object initializers must set both required IDs.
    /// </summary>
    public required string DriveId { get; init; }
    public required string ItemId { get; init; }
    public string? TargetFolderId { get; init; }
    public string? TargetPath { get; init; }
    public string? NewName { get; init; }
    public bool DryRun { get; init; }
}

public sealed record CopyItemResponse(string? JobId, bool Applied, string Summary, string TargetName);
