using Microsoft.Graph.Models;

namespace FenneRia.Services.Services;

/// <summary>
/// Wraps Graph drive item API calls.
/// </summary>
public interface IGraphDriveService
{
    /// <summary>Gets the file name and content type for a drive item.</summary>
    Task<(string FileName, string ContentType)> GetItemMetadataAsync(string driveId, string itemId, CancellationToken ct);

    /// <summary>Downloads a drive item's content as a stream. Stream must be disposed by caller.</summary>
    Task<Stream> GetItemContentAsync(string driveId, string itemId, CancellationToken ct);

    /// <summary>Creates a child drive item. Returns the new item ID and display name.</summary>
    Task<(string ItemId, string DisplayName)> CreateChildItemAsync(string driveId, string parentId, DriveItem item, CancellationToken ct = default);

    /// <summary>Looks up a child drive item by name under a parent folder.</summary>
    Task<(string ItemId, string DisplayName, bool IsFolder)?> GetChildItemByNameAsync(string driveId, string parentId, string name, CancellationToken ct);

    /// <summary>Replaces the content of an existing drive item by ID.</summary>
    Task PutItemContentAsync(string driveId, string itemId, Stream content, CancellationToken ct);

    /// <summary>Renames a drive item. Returns the updated item ID and new display name.</summary>
    Task<(string ItemId, string DisplayName)> RenameItemAsync(string driveId, string itemId, string newName, CancellationToken ct = default);

    /// <summary>Moves a drive item to a destination folder. Returns the moved item ID and its new display name.</summary>
    Task<(string ItemId, string DisplayName)> MoveItemAsync(string driveId, string itemId, string targetDriveId, string targetFolderId, CancellationToken ct = default);

    /// <summary>Deletes a drive item by ID.</summary>
    Task DeleteItemAsync(string driveId, string itemId, CancellationToken ct = default);

    /// <summary>
    /// Gets thumbnail URLs for a drive item.
    /// Returns null if the item has no thumbnail.
    /// </summary>
    Task<(string small, string medium, string large)?> GetThumbnailUrlsAsync(string driveId, string itemId, CancellationToken ct);

    /// <summary>Fetches a thumbnail image stream from a thumbnail URL.</summary>
    Task<(Stream Stream, string ContentType)?> FetchThumbnailStreamAsync(string url, CancellationToken ct);

    /// <summary>Creates a resumable upload session for the given file. Returns the upload URL.</summary>
    Task<string> CreateUploadSessionAsync(string driveId, string itemId, CancellationToken ct);

    /// <summary>Uploads a single chunk to an established upload session.</summary>
    Task UploadChunkAsync(string uploadUrl, byte[] buffer, int bytesRead, long position, long totalSize, CancellationToken ct);

    /// <summary>Gets the item id of the drive's root folder.</summary>
    Task<string> GetRootItemIdAsync(string driveId, CancellationToken ct);
}
