using System.Net.Http;
using System.IO;
using FenneRia.Integration.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession;

namespace FenneRia.Services.Services.Operations
{
    /// <summary>
    /// Drive-item primitives used by content operations (copy/move/rename/etc.).
    /// </summary>
    public class GraphDriveService : IGraphDriveService
    {
        private readonly IGraphClientFactory _graphClientFactory;
        private readonly IHttpClientFactory _httpClientFactory;

        public GraphDriveService(IGraphClientFactory graphClientFactory, IHttpClientFactory httpClientFactory)
        {
            _graphClientFactory = graphClientFactory;
            _httpClientFactory = httpClientFactory;
        }

        public async Task<(string? FileName, string? ContentType)> GetItemMetadataAsync(string driveId, string itemId, CancellationToken ct)
        {
            DriveItem? item = await _graphClientFactory.Create().Drives[driveId].Items[itemId].GetAsync(req =>
            {
                // Keep payload small for the preflight call — only need name + file.mimeType.
                req.QueryParameters.Select = new[] { "name", "file" };
            }, ct);
            // Either value may be null, for example mimeType when the item is a folder and has no
            // file facet.
            return (item?.Name, item?.File?.MimeType);
        }

        public async Task<Stream?> GetItemContentAsync(string driveId, string itemId, CancellationToken ct)
        {
            // Returns the raw content Stream directly.
            return await _graphClientFactory.Create().Drives[driveId].Items[itemId].Content.GetAsync(cancellationToken: ct);
        }

        public async Task<(string? ItemId, string? DisplayName)> CreateChildItemAsync(string driveId, string parentId, DriveItem item, CancellationToken ct)
        {
            DriveItem? created = await _graphClientFactory.Create().Drives[driveId].Items[parentId].Children.PostAsync(item, cancellationToken: ct);
            return (created?.Id, created?.Name);
        }

        public async Task<(string? ItemId, string? DisplayName, bool IsFolder)?> GetChildItemByNameAsync(string driveId, string parentId, string name, CancellationToken ct)
        {
            // OData $filter on children: name eq 'X'. Single quotes inside the name need
            // doubling (OData escape). $top=10 keeps us safe from a pathological duplicate-name
            // scenario without paying for a full enumeration; the call site only cares about
            // exact-match existence.
            string escaped = name.Replace("'", "''", StringComparison.Ordinal);

            DriveItemCollectionResponse? response = await _graphClientFactory.Create().Drives[driveId].Items[parentId].Children.GetAsync(req =>
            {
                req.QueryParameters.Filter = $"name eq '{escaped}'";
                req.QueryParameters.Select = new[] { "id", "name", "folder" };
                req.QueryParameters.Top = 10;
            }, ct);
            // The server filter may still return several children, so the exact name is checked
            // again here without regard to case; the first such match wins.
            DriveItem? match = response?.Value?.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            // A non-null Folder facet is what marks the item as a folder; a null result means no
            // child with that name exists.
            return match is null ? null : (match.Id, match.Name, match.Folder is not null);
        }

        public async Task PutItemContentAsync(string driveId, string itemId, Stream content, CancellationToken ct)
        {
            await _graphClientFactory.Create().Drives[driveId].Items[itemId].Content.PutAsync(content, cancellationToken: ct);
        }

        public async Task<(string? ItemId, string? DisplayName)> RenameItemAsync(string driveId, string itemId, string newName, CancellationToken ct)
        {
            // Setting only Name makes this PATCH a rename; the item stays in its current folder.
            DriveItem? renamed = await _graphClientFactory.Create().Drives[driveId].Items[itemId].PatchAsync(new DriveItem { Name = newName }, cancellationToken: ct);
            return (renamed?.Id, renamed?.Name);
        }

        public async Task<(string? ItemId, string? DisplayName)> MoveItemAsync(string driveId, string itemId, string targetDriveId, string targetFolderId, CancellationToken ct)
        {
            // Setting only ParentReference makes this PATCH a move; the name is left unchanged.
            DriveItem? moved = await _graphClientFactory.Create().Drives[driveId].Items[itemId].PatchAsync(
                new DriveItem
                {
                    ParentReference = new ItemReference
                    {
                        DriveId = targetDriveId,
                        Id = targetFolderId,
                    },
                },
                cancellationToken: ct);
            return (moved?.Id, moved?.Name);
        }

        public async Task DeleteItemAsync(string driveId, string itemId, CancellationToken ct)
        {
            await _graphClientFactory.Create().Drives[driveId].Items[itemId].DeleteAsync(cancellationToken: ct);
        }

        /// <summary>
        /// Retrieve thumbnail URLs for a DriveItem (SharePoint/OneDrive). Returns null when
        /// no thumbnail is available (e.g. text files, empty folders).
        /// </summary>
        public async Task<(string? small, string? medium, string? large)?> GetThumbnailUrlsAsync(string driveId, string itemId, CancellationToken ct)
        {
            // FirstOrDefault on the typed list.
            ThumbnailSetCollectionResponse? response = await _graphClientFactory.Create().Drives[driveId].Items[itemId].Thumbnails.GetAsync(cancellationToken: ct);
            // Only the first thumbnail set is used; an empty or missing collection yields null
            // rather than a tuple of nulls.
            ThumbnailSet? set = response?.Value?.FirstOrDefault();
            if (set is null) return null;
            return (set.Small?.Url, set.Medium?.Url, set.Large?.Url);
        }

        /// <summary>
        /// Pulls the bytes for a Graph thumbnail URL. The URL is fetched with a plain
        /// HttpClient from the factory, without going through the Graph client.
        /// </summary>
        public async Task<(Stream Stream, string ContentType)?> FetchThumbnailStreamAsync(string url, CancellationToken ct)
        {
            var http = _httpClientFactory.CreateClient();
            var response = await http.GetAsync(url, ct);
            // Error statuses throw before the body is read, so callers never get an error page
            // back as image bytes.
            response.EnsureSuccessStatusCode();
            // Fall back to image/png when no content type is declared.
            string contentType = response.Content.Headers.ContentType?.MediaType ?? "image/png";
            // The stream belongs to the caller, who must dispose it; the response is not disposed
            // here so the stream stays readable.
            Stream stream = await response.Content.ReadAsStreamAsync(ct);
            return (stream, contentType);
        }

        /// <summary>
        /// Create a Drive item resumable upload session (POST .../items/{itemId}/createUploadSession).
        /// Returns the uploadUrl for subsequent chunk uploads.
        /// </summary>
        public async Task<string?> CreateUploadSessionAsync(string driveId, string itemId, CancellationToken ct)
        {
            UploadSession? session = await _graphClientFactory.Create().Drives[driveId].Items[itemId].CreateUploadSession.PostAsync(
                new CreateUploadSessionPostRequestBody(),
                cancellationToken: ct);
            // Null when the service returns no session; otherwise this URL is the target for every
            // UploadChunkAsync call.
            return session?.UploadUrl;
        }

        /// <summary>
        /// Upload a single chunk to an upload session URL.
        /// The request is sent without an Authorization header.
        /// </summary>
        public async Task UploadChunkAsync(string uploadUrl, byte[] buffer, int bytesRead, long position, long totalSize, CancellationToken ct)
        {
            // The upload URL is sent with a plain factory client instead of the Graph client, so
            // no Graph authentication is attached to the chunk request.
            var http = _httpClientFactory.CreateClient();
            // Content-Range uses inclusive byte offsets, so the end is position + bytesRead - 1; a
            // 327,680-byte chunk at position 0 of a 1,000,000-byte file gives "bytes
            // 0-327679/1000000".
            string contentRange = $"bytes {position}-{position + bytesRead - 1}/{totalSize}";

            // Only the first bytesRead bytes of the buffer are sent, so a reused buffer whose last
            // read came up short does not leak stale bytes into the upload.
            using var chunk = new ByteArrayContent(buffer, 0, bytesRead);
            chunk.Headers.Add("Content-Range", contentRange);
            // The declared length matches the slice actually sent rather than the buffer's full
            // capacity.
            chunk.Headers.ContentLength = bytesRead;

            var response = await http.PutAsync(uploadUrl, chunk, ct);
            // A rejected chunk throws here, which leaves the caller free to decide whether to
            // retry or abandon the session.
            response.EnsureSuccessStatusCode();
        }

        public async Task<string?> GetRootItemIdAsync(string driveId, CancellationToken ct)
        {
            DriveItem? root = await _graphClientFactory.Create().Drives[driveId].Root.GetAsync(req =>
            {
                req.QueryParameters.Select = new[] { "id" };
            }, ct);
            return root?.Id;
        }
    }
}
