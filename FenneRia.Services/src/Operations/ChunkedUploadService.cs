using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Encapsulates the Graph upload-session protocol.
///
/// Protocol:
///   1. CreateChildItemAsync — creates a placeholder DriveItem (with conflictBehavior: replace).
///      This gives us the itemId and the name the service assigned.
///   2. If totalBytes fits in one chunk (<=SmallFileThreshold): skip session, call PutItem directly.
///   3. Otherwise: CreateUploadSessionAsync → PUT 320 KB chunks until all bytes sent.
///   4. Returns (itemId, uploadedName).
/// </summary>
public class ChunkedUploadService
{
    private readonly IGraphDriveService _graph;
    private readonly ILogger<ChunkedUploadService> _logger;

    /// <summary>
    /// Files of exactly 4 MB still take the direct PUT path, because the test below is &lt;=.
    /// </summary>
    private const long SmallFileThreshold = 4 * 1024 * 1024; // 4 MB
    /// <summary>
    /// The buffer is allocated once and reused for every chunk.
    /// </summary>
    private const int ChunkSize = 320 * 1024;                 // 320 KB — Graph requirement

    public ChunkedUploadService(IGraphDriveService graph, ILogger<ChunkedUploadService> logger)
    {
        _graph = graph;
        _logger = logger;
    }

    /// <summary>
    /// Creates a placeholder item then uploads file content.
    /// Returns (itemId, uploadedName). uploadedName matches fileName unless the service renames it.
    /// </summary>
    public async Task<(string ItemId, string UploadedName)> UploadAsync(
        string driveId,
        string parentId,
        string fileName,
        Stream content,
        long totalBytes,
        IProgress<long>? progress = null,
        CancellationToken ct = default)
    {
        // Step 1: create the placeholder DriveItem
        var placeholder = new Microsoft.Graph.Models.DriveItem
        {
            Name = fileName,
            File = new Microsoft.Graph.Models.FileObject(),
            AdditionalData = new Dictionary<string, object>
            {
                ["@microsoft.graph.conflictBehavior"] = "replace"
            }
        };

        // The placeholder is created first so both upload paths have an item id to target. The
        // replace conflict behaviour overwrites an existing file with the same name.
        var (itemId, rawName) = await _graph.CreateChildItemAsync(driveId, parentId, placeholder, ct);
        if (string.IsNullOrEmpty(itemId))
        {
            _logger.LogWarning("CreateChildItem returned null id for {FileName}", fileName);
            return (null!, null!);
        }

        // When the service returns no name, the requested file name is reported instead.
        var name = rawName ?? fileName;

        // Step 2: small files — direct PUT, no session overhead
        if (totalBytes <= SmallFileThreshold)
        {
            await _graph.PutItemContentAsync(driveId, itemId, content, ct);
            // The direct PUT reports a single progress value equal to the full size.
            progress?.Report(totalBytes);
            return (itemId, name);
        }

        // Step 3: large files — upload session + chunked PUTs
        var uploadUrl = await _graph.CreateUploadSessionAsync(driveId, itemId, ct);
        if (string.IsNullOrEmpty(uploadUrl))
        {
            // Session creation failed — fall back to direct PUT
            _logger.LogWarning("CreateUploadSession returned null URL — falling back to single PUT");
            // Sends the whole stream in one PUT, the same way the small-file path does.
            await _graph.PutItemContentAsync(driveId, itemId, content, ct);
            progress?.Report(totalBytes);
            return (itemId, name);
        }

        var buffer = new byte[ChunkSize];
        long bytesUploaded = 0;

        // Stops either at totalBytes or when the stream ends early. Each chunk carries its
        // starting offset and the declared total.
        while (bytesUploaded < totalBytes)
        {
            ct.ThrowIfCancellationRequested();

            // A stream may return fewer bytes than asked before its end; every chunk but the last
            // must be full, so the buffer is filled until it is full or the stream ends.
            var bytesRead = await content.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);
            // Zero bytes means the stream is exhausted, so the loop ends even if fewer than
            // totalBytes were sent.
            if (bytesRead == 0) break;

            await _graph.UploadChunkAsync(uploadUrl, buffer, bytesRead, bytesUploaded, totalBytes, ct);
            bytesUploaded += bytesRead;
            // Progress is cumulative bytes, not the size of the latest chunk.
            progress?.Report(bytesUploaded);
        }

        return (itemId, name);
    }
}
