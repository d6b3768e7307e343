using FenneRia.Common.Models;
using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Concurrency-bounded transfer orchestration for downloads and uploads.
/// </summary>
public interface IFileTransferService
{
    /// <summary>Single download (<paramref name="singleFile"/>, exact local
    /// file name from <paramref name="singleDestPath"/>) or folder/multi
    /// download (one local file per item under
    /// <paramref name="destDir"/>). Returns the queued job's id.</summary>
    Task<string> StartDownloadAsync(
        string driveId,
        IReadOnlyList<DriveItemInfo> targets,
        bool singleFile,
        string singleDestPath,
        string destDir,
        Action<int, int> onCompleted = null,
        DownloadConflictResolution conflictResolution =
            DownloadConflictResolution.Prompt);

    /// <summary>
    /// Download drain loop for a persisted job.
    /// </summary>
    Task DownloadAsync(
        string jobId,
        string driveId,
        IReadOnlyList<DownloadWorkItem> items,
        DownloadSinkOptions options,
        Action<int, int> onComplete,
        CancellationToken ct);

    /// <summary>Multi-file upload. Returns the queued job's id.</summary>
    Task<string> StartUploadAsync(
        string driveId,
        string parentId,
        IReadOnlyList<string> localPaths,
        string stagingDir = null,
        Action<int, int> onCompleted = null);

    /// <summary>Recursive folder upload of <paramref name="folderPath"/>
    /// under <paramref name="parentId"/>. Returns the queued job's id.</summary>
    Task<string> StartUploadFolderAsync(
        string driveId,
        string parentId,
        string folderPath,
        Action<int, int> onCompleted = null);

    /// <summary>
    /// Shared upload drain loop. <paramref name="resumeCheckpointJson"/>
    /// seeds the already-completed items of a resumed job.
    /// <paramref name="onItemFailed"/> is invoked per terminally-failed
    /// item; <paramref name="onItemSucceeded"/> per uploaded item, with the item it created.
    /// </summary>
    Task RunUploadAsync(
        string jobId,
        string driveId,
        UploadRequest request,
        string resumeCheckpointJson,
        Action<int, int> onComplete,
        CancellationToken ct,
        Action<TransferItemFailure> onItemFailed = null,
        Action<TransferItemSuccess> onItemSucceeded = null);
}
