using FenneRia.Connect.Common;
using FenneRia.Connect.Common.Items;
using FenneRia.Connect.Core.Policy;
using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Connect.Core.Capabilities;

/// <summary>
/// Items — one item's details, or one folder's children, read from the local index only; never a live
/// Graph call, so an item changed since the last scan shows as it was then.
/// </summary>
public sealed class ItemCapability : IItemCapability
{
    private readonly IDriveIndexRepository _index;
    private readonly ISiteRepository _sites;
    private readonly ICapabilityPolicy _policy;

    public ItemCapability(IDriveIndexRepository index, ISiteRepository sites, ICapabilityPolicy policy)
    {
        _index = index;
        _sites = sites;
        _policy = policy;
    }

    /// <inheritdoc />
    public Task<CapabilityResult<ItemDetail>> GetItemAsync(GetItemRequest request, CapabilityContext context, CancellationToken cancellationToken)
    {
        // The read-only check runs before the id is resolved, so a caller without read access gets
        // that denial even for a malformed id.
        var denied = _policy.Authorize(RiskClass.ReadOnly, context);
        if (denied is not null)
        {
            return Task.FromResult(CapabilityResult<ItemDetail>.Fail(denied));
        }

        if (!ItemRefResolver.TryResolve(request.Id, request.DriveId, request.ItemId, out var itemRef, out var refError))
        {
            return Task.FromResult(CapabilityResult<ItemDetail>.Fail(refError!));
        }

        // The drive check needs the resolved drive id, so it can only run once the reference has
        // resolved.
        if (_policy.AuthorizeDrive(itemRef.DriveId, context) is { } driveDenied)
        {
            return Task.FromResult(CapabilityResult<ItemDetail>.Fail(driveDenied));
        }

        var item = _index.GetItem(itemRef.DriveId, itemRef.ItemId);
        if (item is null)
        {
            return Task.FromResult(CapabilityResult<ItemDetail>.Fail(
                CapabilityErrorCode.NotFound, "No indexed item with that id.", remediationHint: "Refresh the index for this library, then look the item up again."));
        }

        return Task.FromResult(CapabilityResult<ItemDetail>.Ok(Project(item, Location(itemRef.DriveId))));
    }

    /// <inheritdoc />
    public Task<CapabilityResult<ListFolderResponse>> ListFolderAsync(ListFolderRequest request, CapabilityContext context, CancellationToken cancellationToken)
    {
        // With ?? the drive check runs only when the read-only check passes, and the first denial
        // is the one returned.
        var denied = _policy.Authorize(RiskClass.ReadOnly, context) ?? _policy.AuthorizeDrive(request.DriveId, context);
        if (denied is not null)
        {
            return Task.FromResult(CapabilityResult<ListFolderResponse>.Fail(denied));
        }

        // The cursor is decoded before the address is checked, so a bad cursor fails with
        // ValidationFailed even when the address is bad too.
        if (!PageCursor.TryDecode(request.Page.Cursor, out var offset))
        {
            return Task.FromResult(CapabilityResult<ListFolderResponse>.Fail(
                CapabilityErrorCode.ValidationFailed, "cursor is not a continuation token returned by a previous listing."));
        }

        // Exactly one address, as the tool describes it: a folder id or a path from the library root.
        var hasId = !string.IsNullOrWhiteSpace(request.FolderId);
        // The two flags are equal only when both or neither are given, and both cases are
        // rejected.
        if (hasId == !string.IsNullOrWhiteSpace(request.Path))
        {
            return Task.FromResult(CapabilityResult<ListFolderResponse>.Fail(
                CapabilityErrorCode.InvalidArgument, "Supply exactly one of folderId or path."));
        }

        var folderId = hasId ? request.FolderId : IndexFolderResolver.ResolveFolderIdByPath(_index, request.DriveId, request.Path!);
        // An id goes through the same index check as a resolved path, so an id the index doesn't
        // know as a folder is NotFound.
        if (folderId is null || !IndexFolderResolver.IsKnownFolder(_index, request.DriveId, folderId))
        {
            return Task.FromResult(CapabilityResult<ListFolderResponse>.Fail(
                CapabilityErrorCode.NotFound, "No indexed folder at that location.", remediationHint: "Refresh the index for this library, then list the folder again."));
        }

        // Folders first, then by name, as the index returns them; no cached children is an empty folder.
        var children = _index.QueryChildrenOfFolder(request.DriveId, folderId) ?? [];
        var location = Location(request.DriveId);
        var limit = PageCursor.ClampLimit(request.Page.Limit);
        // A cursor past the end is clamped, so it yields an empty page and no next cursor. With 25
        // children and limit 10: offset 20 gives 5 items and next 25, so no cursor; offset 40
        // gives start 25 and an empty page.
        var start = Math.Min(offset, children.Count);
        var page = children.Skip(start).Take(limit).Select(item => Project(item, location)).ToList();
        var next = start + page.Count;
        return Task.FromResult(CapabilityResult<ListFolderResponse>.Ok(new ListFolderResponse(
            page, new PageInfo(page.Count, children.Count, next < children.Count ? PageCursor.Encode(next) : null))));
    }

    /// <summary>The library's site id, site name and library name, each null when the library is unknown.</summary>
    private (string? SiteId, string? SiteName, string? LibraryName) Location(string driveId)
    {
        var library = _sites.GetLibrary(driveId);
        // SiteName can still be null for a known library when the site's metadata is missing.
        return library is null ? (null, null, null) : (library.SiteId, _sites.GetSiteMeta(library.SiteId)?.siteName, library.LibraryName);
    }

    /// <summary>
    /// At the root the path is just the name. Empty strings become null, and ChildCount is reported
    /// only for folders.
    /// </summary>
    private static ItemDetail Project(DriveItemInfo item, (string? SiteId, string? SiteName, string? LibraryName) location) => new(
        new ItemRef(item.DriveId, item.Id).Key,
        item.Name,
        location.SiteId,
        location.SiteName,
        location.LibraryName,
        item.DriveId,
        item.Id,
        string.IsNullOrEmpty(item.ParentPath) ? item.Name : $"{item.ParentPath}/{item.Name}",
        string.IsNullOrEmpty(item.WebUrl) ? null : item.WebUrl,
        item.Size,
        string.IsNullOrEmpty(item.MimeType) ? null : item.MimeType,
        item.IsFolder,
        item.IsFolder ? item.ChildCount : null,
        IndexHealthMapper.ToOffset(item.CreatedDateTime),
        string.IsNullOrEmpty(item.CreatedBy) ? null : item.CreatedBy,
        IndexHealthMapper.ToOffset(item.LastModified),
        string.IsNullOrEmpty(item.LastModifiedBy) ? null : item.LastModifiedBy,
        item.QuickXorHash,
        item.SpUniqueId);
}
