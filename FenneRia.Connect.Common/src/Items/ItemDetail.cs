/*
 * Holds one item's descriptive data as an immutable positional record; only Id, Name and IsFolder
 * always have values.
 */
namespace FenneRia.Connect.Common.Items;

/// <summary>
/// Record equality compares all nineteen values, so details differ if any field differs.
/// </summary>
public sealed record ItemDetail(
    string Id,
    string Name,
    string? SiteId,
    string? SiteName,
    string? LibraryName,
    string? DriveId,
    string? ItemId,
    string? Path,
    string? WebUrl,
    long? SizeBytes,
    string? MimeType,
    bool IsFolder,
    int? ChildCount,
    DateTimeOffset? CreatedAt,
    string? CreatedBy,
    DateTimeOffset? ModifiedAt,
    string? ModifiedBy,
    string? QuickXorHash,
    string? SharePointUniqueId);
