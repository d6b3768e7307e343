using FenneRia.Models;

namespace FenneRia.Services.Services.Comparison;
/// <summary>
/// Represents one normalized source or destination item for comparison.
/// </summary>
public sealed record ComparisonItem(
    string DriveId,
    string Id,
    string Name,
    string RelativePath,
    string ParentRelativePath,
    bool IsFolder,
    long Size,
    DateTime? LastModified,
    string? LastModifiedBy,
    string? MimeType,
    string? WebUrl,
    string? StableUniqueId,
    string? QuickXorHash,
    int ChildCount)
{
    /// <summary>
    /// Projects a drive item into the comparison item contract.
    /// </summary>
    public static ComparisonItem FromDriveItem(string driveId, DriveItemInfo item, string relativePath, string parentRelativePath)
        => new(
            driveId,
            item.Id,
            item.Name,
            relativePath,
            parentRelativePath,
            item.IsFolder,
            item.Size,
            item.LastModified,
            item.LastModifiedBy,
            item.MimeType,
            item.WebUrl,
            item.SpUniqueId,
            item.QuickXorHash,
            item.ChildCount);
}
