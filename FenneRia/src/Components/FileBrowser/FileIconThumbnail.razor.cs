/*
 * Shows a file's thumbnail image when one has been loaded, and otherwise a folder or document
 * icon, with the extension label for files. On each parameter change it builds a cache key from
 * tenant, drive, item id and last-modified time. It reloads only when that key changes, cancelling
 * any earlier load. It asks the optional WorkspaceThumbnailCache to load URLs through
 * IGraphDriveService. The result is applied only while the component is alive and the key is still
 * current, and Blazor's re-render after the async parameter step shows it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Components.Common;
using FenneRia.Models;
using FenneRia.Services.Services;
using FenneRia.State;
using Serilog;

namespace FenneRia.Components.FileBrowser;

public class FileIconThumbnail : ComponentBase, IDisposable
{
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Parameter, EditorRequired] public DriveItemInfo Item { get; set; } = new();
    [Parameter] public string TenantId { get; set; } = "";
    [Parameter] public string DriveId { get; set; } = "";
    [Parameter] public string ExtensionLabel { get; set; } = "FILE";

    private CancellationTokenSource? _loadCancellation;
    private string? _thumbnailUrl;
    private WorkspaceThumbnailCache.ThumbnailCacheKey? _loadedKey;
    private bool _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null, empty or whitespace-only URL falls through to the icon.
        if (!string.IsNullOrWhiteSpace(_thumbnailUrl))
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "class", "file-icon-card-thumbnail");
            builder.AddAttribute(2, "src", _thumbnailUrl);
            // The alt attribute is added with no text, so the image carries no name of its own.
            builder.AddAttribute(3, "alt");
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<Icons>(4);
        builder.AddComponentParameter(5, "Name", Item.IsFolder ? "folder" : "document");
        builder.CloseComponent();
        if (!Item.IsFolder)
        {
            builder.OpenElement(6, "span");
            builder.AddContent(7, ExtensionLabel);
            builder.CloseElement();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // A non-blank DriveId parameter overrides the drive id the item carries.
        var effectiveDriveId = string.IsNullOrWhiteSpace(DriveId) ? Item.DriveId : DriveId;
        // Folders, and items lacking a drive, an id or a last-modified time, never get a
        // thumbnail, so any pending load is cancelled and the icon is shown.
        if (Item.IsFolder || string.IsNullOrWhiteSpace(effectiveDriveId) || string.IsNullOrWhiteSpace(Item.Id) || !Item.LastModified.HasValue)
        {
            CancelLoad();
            _loadedKey = null;
            _thumbnailUrl = null;
            return;
        }

        // The timestamp is normalized to UTC in round-trip form, so a file that changes gets a new
        // key and a fresh load, while one instant written in different offsets gives the same key.
        var key = new WorkspaceThumbnailCache.ThumbnailCacheKey(TenantId, effectiveDriveId, Item.Id, Item.LastModified.Value.ToUniversalTime().ToString("O"));
        // Re-renders with an unchanged item keep the current URL and any load already in flight.
        if (key == _loadedKey) return;
        CancelLoad();
        _loadedKey = key;
        _thumbnailUrl = null;

        // If either service is unregistered, the icon stays, and since _loadedKey is already set,
        // the same key is not retried.
        if (Services.GetService(typeof(WorkspaceThumbnailCache)) is not WorkspaceThumbnailCache cache ||
            Services.GetService(typeof(IGraphDriveService)) is not IGraphDriveService drive) return;

        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        // Cancellation from this component's own token is swallowed; any other failure is logged
        // at debug level and the icon remains.
        try
        {
            // The cache decides whether the loader runs; the loader maps the service's three-part
            // tuple into ThumbnailUrls, or null when the service has none. Medium is preferred,
            // with Small as the fallback.
            var urls = await cache.GetOrLoadAsync(key, async ct =>
            {
                var thumbnails = await drive.GetThumbnailUrlsAsync(effectiveDriveId, Item.Id, ct);
                return thumbnails is null ? null : new WorkspaceThumbnailCache.ThumbnailUrls(thumbnails.Value.Item1, thumbnails.Value.Item2, thumbnails.Value.Item3);
            }, token);
            // Guards against writing a stale result after disposal, cancellation or a newer key.
            if (!_disposed && !token.IsCancellationRequested && key == _loadedKey)
                _thumbnailUrl = urls?.Medium ?? urls?.Small;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { Log.Debug(ex, "Icon thumbnail unavailable for {ItemId}", Item.Id); }
    }

    /// <summary>
    /// Nulling the field makes later calls do nothing.
    /// </summary>
    private void CancelLoad()
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
    }

    /// <summary>
    /// The flag stops an await still in flight from setting the URL after disposal.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        CancelLoad();
    }
}
