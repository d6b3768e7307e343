using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using FenneRia.Common;
using FenneRia.Common.Models.Sync;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Licensing;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;
using FenneRia.Models;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Carries out one pass of a <see cref="SyncDefinitionRecord"/>: reads both sides, reconciles them
/// against the ledger, and applies the result through the same transfer engine the one‑off jobs use.
/// </summary>
public sealed class SyncExecutionService : ISyncExecutionService
{
    private readonly ISyncRepository _sync;
    private readonly IDriveIndexRepository _index;
    private readonly IFileTransferService _transfers;
    private readonly ISiteScanService _scans;
    private readonly ISettingsService _settings;
    private readonly ILicenseService _license;
    private readonly IJobService _jobs;
    private readonly ILogger<SyncExecutionService> _logger;

    public SyncExecutionService(
        ISyncRepository sync,
        IDriveIndexRepository index,
        IFileTransferService transfers,
        ISiteScanService scans,
        ISettingsService settings,
        IJobService jobs,
        ILicenseService license,
        ILogger<SyncExecutionService> logger)
    {
        _sync = sync;
        _index = index;
        _transfers = transfers;
        _scans = scans;
        _settings = settings;
        _jobs = jobs;
        _license = license;
        _logger = logger;
    }

    public async Task<SyncRunSummary> ExecuteSyncAsync(string jobId, string syncId, CancellationToken ct)
    {
        // A missing definition throws before anything is recorded, because there is no sync to
        // attach an outcome to.
        var definition = _sync.GetDefinition(syncId)
            ?? throw new InvalidOperationException($"No sync definition with id {syncId}.");

        try
        {
            return await RunPassAsync(jobId, definition, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _sync.RecordRunOutcome(syncId, SyncRunStatus.Failed, DateTimeOffset.UtcNow, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Applies a decision left for the operator: which copy wins. The ledger is brought in line with
    /// what is now on disk, so the item stops being offered as a conflict.
    /// </summary>
    public bool ResolveConflict(string syncId, string itemId, SyncConflictSide side)
    {
        var definition = _sync.GetDefinition(syncId);
        if (definition is null)
        {
            return false;
        }

        var tracked = _sync.GetItem(syncId, definition.DriveId, itemId);
        // Only items currently marked Conflicted can be resolved. Any other state returns false
        // and changes nothing.
        if (tracked is null || tracked.State != SyncItemState.Conflict)
        {
            return false;
        }

        var localPath = Path.Combine(definition.LocalPath, ToLocalRelative(tracked.RelativePath));
        var localFile = File.Exists(localPath) ? new FileInfo(localPath) : null;

        string? remoteHash = tracked.RemoteHash;
        string? localHash = tracked.LocalHash;

        if (side == SyncConflictSide.KeepRemote)
        {
            // Without a readable local file there is no hash to record, so the decision is refused
            // and the item stays conflicted.
            if (localFile is null)
            {
                return false;
            }

            // Choosing the remote copy records the current local hash in the ledger. The local
            // copy then matches the ledger, and only the remote side differs from it when the next
            // pass reconciles.
            var nowLocal = HashLocal(localFile, null);
            if (nowLocal is null)
            {
                return false;
            }

            localHash = nowLocal;
        }
        else
        {
            var remote = _index.GetItem(definition.DriveId, itemId);
            // This requires a non-empty indexed hash. The current remote hash is recorded so that
            // only the local side differs from the ledger on the next pass.
            if (remote?.QuickXorHash is not { Length: > 0 } hash)
            {
                return false;
            }

            remoteHash = remote.QuickXorHash;
        }

        // The item goes back to Pending rather than Synced, so the next pass carries out the
        // transfer that settles it.
        _sync.UpsertItems([
            tracked with
            {
                RemoteHash = remoteHash,
                LocalHash = localHash,
                State = SyncItemState.Pending,
                LastError = null,
                LastAttemptUtc = DateTimeOffset.UtcNow,
            },
        ]);

        _logger.LogInformation(
            "Sync {SyncId}: conflict on {Path} resolved in favour of the {Side} copy",
            syncId, tracked.RelativePath, side == SyncConflictSide.KeepLocal ? "local" : "remote");
        return true;
    }

    private async Task<SyncRunSummary> RunPassAsync(
        string jobId,
        SyncDefinitionRecord definition,
        CancellationToken ct)
    {
        var syncId = definition.SyncId;

        _jobs.ReportProgress(jobId, 0, "Reading both sides…");

        // The differencing runs off the drive index, so that is where the latest picture comes from.
        // A fresh look at the folder here means a new change appears on the next pass rather than after
        // a manual refresh.
        await RequestIndexRefreshAsync(definition, ct).ConfigureAwait(false);
        var remote = ReadRemote(definition);
        var mirrored = MirrorFolders(definition, ReadRemoteFolders(definition), ct);
        var local = ReadLocal(definition);
        var ledger = BuildLedgerIndex(syncId);

        var plan = BuildPlan(definition, remote, local, ledger, ct);
        _jobs.ReportProgress(jobId, 0, Describe(plan));

        // What a pass that ends here has to think is underway.
        MarkInFlight(definition, plan, ledger);

        // Keys are the remote item id for downloads and UploadKey(local path) for uploads. The
        // prefix keeps the two kinds apart in one dictionary.
        var outcomes = new ConcurrentDictionary<string, string?>(StringComparer.Ordinal);
        var created = new ConcurrentDictionary<string, CreatedRemoteItem>(StringComparer.Ordinal);
        // Uses the same case-insensitive comparer as the plan, so lookups by relative path agree
        // with it.
        var withheld = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Downloads run before uploads, and both run before local deletes. The ledger is written
        // only after all three, so it reflects what actually happened.
        var downloaded = await DownloadAsync(jobId, definition, plan.Downloads, outcomes, ct).ConfigureAwait(false);
        var uploaded = await UploadAsync(jobId, definition, plan.Uploads, outcomes, created, withheld, ct).ConfigureAwait(false);
        var removedLocally = DeleteLocal(definition, plan, ct);
        var failed = WriteLedger(definition, plan, remote, ledger, outcomes, withheld);
        // This runs after WriteLedger. The two touch different rows, because WriteLedger walks
        // only items already indexed remotely and this skips those.
        RecordCreatedRemotely(definition, plan, remote, created);

        var summary = new SyncRunSummary(downloaded, uploaded, removedLocally, plan.Conflicts.Count, failed);
        _sync.RecordRunOutcome(syncId, summary.Status, DateTimeOffset.UtcNow, DescribeOutcome(plan, failed));
        _logger.LogInformation(
            "Sync {SyncId}: {Downloaded} down, {Uploaded} up, {Deleted} removed locally, {Conflicts} conflicted, {Failed} failed, {Mirrored} folder(s) created",
            syncId, downloaded, uploaded, removedLocally, plan.Conflicts.Count, failed, mirrored);

        return summary;
    }

    private Dictionary<string, SyncItemRecord> BuildLedgerIndex(string syncId)
    {
        var index = new Dictionary<string, SyncItemRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in _sync.GetItems(syncId))
        {
            // Several ledger rows can share one relative path. Only the one with the latest
            // LastAttemptUtc is kept, and a missing timestamp counts as the earliest. On a tie the
            // later row read replaces the earlier one, because the test is a strict less-than.
            if (index.TryGetValue(record.RelativePath, out var existing)
                && (record.LastAttemptUtc ?? DateTimeOffset.MinValue) < (existing.LastAttemptUtc ?? DateTimeOffset.MinValue))
            {
                continue;
            }

            index[record.RelativePath] = record;
        }

        return index;
    }

    /// <summary>
    /// Records, before anything has been carried out, that an item is being handled. The ledger is
    /// otherwise written once per pass, after the transfers; these transient rows are overwritten when
    /// the item completes.
    /// </summary>
    private void MarkInFlight(
        SyncDefinitionRecord definition,
        SyncPlan plan,
        IReadOnlyDictionary<string, SyncItemRecord> ledger)
    {
        var rows = new List<SyncItemRecord>();
        foreach (var (relative, itemInfo) in plan.Downloads)
        {
            rows.Add(InFlightRow(definition, relative, itemInfo.Id, ledger));
        }

        // A new local file has no remote item id yet, so only uploads already in the ledger get an
        // in-flight row.
        foreach (var (relative, _) in plan.Uploads)
        {
            if (ledger.TryGetValue(relative, out var previous))
            {
                rows.Add(InFlightRow(definition, relative, previous.ItemId, ledger));
            }
        }

        if (rows.Count > 0)
        {
            _sync.UpsertItems(rows);
        }
    }

    private static SyncItemRecord InFlightRow(
        SyncDefinitionRecord definition,
        string relative,
        string itemId,
        IReadOnlyDictionary<string, SyncItemRecord> ledger)
    {
        // Hashes, timestamps, attempt count and error are carried over from the previous row. Only
        // the state and attempt time change.
        ledger.TryGetValue(relative, out var previous);
        return new SyncItemRecord
        {
            SyncId = definition.SyncId,
            DriveId = definition.DriveId,
            ItemId = itemId,
            RelativePath = relative,
            RemoteHash = previous?.RemoteHash,
            LocalHash = previous?.LocalHash,
            RemoteModifiedUtc = previous?.RemoteModifiedUtc,
            LocalModifiedUtc = previous?.LocalModifiedUtc,
            SizeBytes = previous?.SizeBytes ?? 0,
            State = SyncItemState.Syncing,
            AttemptCount = previous?.AttemptCount ?? 0,
            LastAttemptUtc = DateTimeOffset.UtcNow,
            LastError = previous?.LastError,
        };
    }

    private async Task RequestIndexRefreshAsync(SyncDefinitionRecord definition, CancellationToken ct)
    {
        try
        {
            // With no scope folder, the refresh covers the whole drive from "root".
            var scope = string.IsNullOrEmpty(definition.ScopeFolderId) ? "root" : definition.ScopeFolderId;
            var receipt = await _scans.EnsureIndexAsync(
                new IndexScanRequest(
                    definition.DriveId,
                    scope,
                    string.IsNullOrEmpty(definition.ScopePath) ? null : definition.ScopePath,
                    false,
                    true,
                    null,
                    null,
                    null,
                    null),
                ct).ConfigureAwait(false);
            _logger.LogDebug(
                "Sync {SyncId}: index refresh resolved as {AcquisitionKind} ({Outcome})",
                definition.SyncId, receipt.AcquisitionKind, receipt.Outcome);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed refresh leaves the prior index in place, which the pass will work from.
            _logger.LogWarning(ex, "Sync could not request an index refresh for {DriveId}", definition.DriveId);
        }
    }

    /// <summary>Indexed files under the scope, keyed by path relative to it.</summary>
    private IReadOnlyDictionary<string, DriveItemInfo> ReadRemote(SyncDefinitionRecord definition) =>
        ReadRemoteItems(definition, folders: false);

    /// <summary>
    /// Indexed folders under the scope, keyed by path relative to it. The root folder itself is not
    /// mirrored - the local folder this is syncing into already stands in for it.
    /// </summary>
    private IReadOnlyDictionary<string, DriveItemInfo> ReadRemoteFolders(SyncDefinitionRecord definition) =>
        ReadRemoteItems(definition, folders: true);

    private IReadOnlyDictionary<string, DriveItemInfo> ReadRemoteItems(SyncDefinitionRecord definition, bool folders)
    {
        var items = string.IsNullOrEmpty(definition.ScopeFolderId)
            ? _index.QueryItems(definition.DriveId, scopePath: null)
            : _index.QueryDescendants(definition.DriveId, definition.ScopeFolderId);

        var map = new Dictionary<string, DriveItemInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (item.IsFolder != folders)
            {
                continue;
            }

            // The root folder is recognised by having neither a parent id nor a parent path.
            if (folders && string.IsNullOrEmpty(item.ParentId) && string.IsNullOrEmpty(item.ParentPath))
            {
                continue; // the root folder itself; nothing sits above it to mirror
            }

            if (ToScopeRelative(item, definition.ScopePath) is { } relative)
            {
                map[relative] = item;
            }
        }

        return map;
    }

    /// <summary>
    /// Makes sure every remote folder under the scope exists locally.
    /// </summary>
    /// <remarks>
    /// A remote folder can hold no files at all, which the file walk never sees - so without this an
    /// empty folder would never appear locally. The index is already a listing of the whole tree.
    /// </remarks>
    private int MirrorFolders(
        SyncDefinitionRecord definition,
        IReadOnlyDictionary<string, DriveItemInfo> folders,
        CancellationToken ct)
    {
        if (folders.Count == 0)
        {
            return 0;
        }

        var created = 0;
        var root = Path.GetFullPath(definition.LocalPath);

        foreach (var relative in folders.Keys)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.GetFullPath(Path.Combine(root, ToLocalRelative(relative)));

            // The relative path is built from names on the other side of the sync, so it must not be
            // able to step outside the folder being synced.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, PathComparison))
            {
                continue;
            }

            if (Directory.Exists(target))
            {
                continue;
            }

            try
            {
                Directory.CreateDirectory(target);
                created++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One folder that cannot be made must not stop the rest of the sync.
                _logger.LogWarning(ex, "Sync could not create the local folder {Path}", target);
            }
        }

        return created;
    }

    /// <summary>
    /// Path comparison is case-sensitive on Linux only, matching how the local file system usually
    /// treats names there.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// Path of an item relative to the synced folder: <c>q1.xlsx</c> for something directly inside it
    /// and <c>docs/q1.xlsx</c> for something deeper. Null when the item is not under the scope at all.
    /// </summary>
    private static string? ToScopeRelative(DriveItemInfo item, string? scopePath)
    {
        // Example: parent path "docs/a" and name "q1.xlsx" give "docs/a/q1.xlsx".
        var full = string.IsNullOrEmpty(item.ParentPath) ? item.Name : $"{item.ParentPath}/{item.Name}";
        if (string.IsNullOrEmpty(scopePath))
        {
            return full;
        }

        // With scope "docs" or "docs/" the prefix is "docs/", so "docs/a/q1.xlsx" becomes
        // "a/q1.xlsx". The match ignores case.
        var prefix = scopePath.TrimEnd('/') + "/";
        if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return full[prefix.Length..];
        }

        // The scope folder itself sits at the root of the local copy.
        return string.Equals(full, scopePath, StringComparison.OrdinalIgnoreCase) ? item.Name : null;
    }

    private static IReadOnlyDictionary<string, FileInfo> ReadLocal(SyncDefinitionRecord definition)
    {
        var map = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
        // When the local folder does not exist the map is empty, and every remote file then looks
        // absent locally.
        if (!Directory.Exists(definition.LocalPath))
        {
            return map;
        }

        foreach (var file in ContainedFiles.Enumerate(definition.LocalPath))
        {
            // Separators are normalised to '/' so local keys match the remote ones.
            var relative = Path.GetRelativePath(definition.LocalPath, file)
                .Replace(Path.DirectorySeparatorChar, '/');
            map[relative] = new FileInfo(file);
        }

        return map;
    }

    private SyncPlan BuildPlan(
        SyncDefinitionRecord definition,
        IReadOnlyDictionary<string, DriveItemInfo> remote,
        IReadOnlyDictionary<string, FileInfo> local,
        IReadOnlyDictionary<string, SyncItemRecord> ledger,
        CancellationToken ct)
    {
        var plan = new SyncPlan();

        // The union ignores case, so two names differing only in case are planned as one path.
        foreach (var relative in remote.Keys.Union(local.Keys, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            remote.TryGetValue(relative, out var remoteItem);
            local.TryGetValue(relative, out var localFile);
            ledger.TryGetValue(relative, out var tracked);

            // LocalExists is taken from the hash rather than from the file map, so a file that
            // cannot be read is planned as if it were absent.
            var localHash = localFile is null ? null : HashLocal(localFile, tracked);
            if (localHash is not null)
            {
                plan.LocalHashes[relative] = localHash;
            }

            var action = SyncReconciler.Decide(
                new SyncItemFacts(
                    IsTracked: tracked is not null,
                    RemoteExists: remoteItem is not null,
                    LocalExists: localHash is not null,
                    RemoteHash: remoteItem?.QuickXorHash,
                    LocalHash: localHash,
                    LedgerRemoteHash: tracked?.RemoteHash,
                    LedgerLocalHash: tracked?.LocalHash),
                definition.Direction);

            switch (action)
            {
                case SyncAction.Download:
                    // An action whose side is missing is dropped, leaving the item out of the
                    // plan.
                    if (remoteItem is not null)
                    {
                        plan.Downloads.Add((relative, remoteItem));
                    }
                    break;

                case SyncAction.Upload:
                    if (localFile is not null)
                    {
                        plan.Uploads.Add((relative, localFile));
                    }
                    break;

                case SyncAction.DeleteLocal:
                    if (localFile is not null)
                    {
                        plan.LocalDeletes.Add((relative, localFile));
                    }
                    break;

                case SyncAction.Conflict:
                    plan.Conflicts.Add(relative);
                    break;
            }
        }

        return plan;
    }

    /// <summary>
    /// The content hash of a local file, proven against the one recorded at the last sync.
    /// </summary>
    /// <remarks>
    /// Hashing every file every run would be slow on any real folder, so the recorded hash is reused while
    /// the file still carries the size and timestamp it had then. Anything that fails that test is hashed
    /// afresh. One that vanished or became unreadable part way through reports as no local copy.
    /// </remarks>
    private static string? HashLocal(FileInfo file, SyncItemRecord? tracked)
    {
        // The recorded hash is reused only when the size matches exactly and the write time is
        // within one second. For example, recorded 10:00:00.4 against 10:00:01.2 is 0.8 s apart,
        // so it is reused. A gap of 1.0 s or more forces a fresh hash. The one-second slack
        // absorbs timestamp rounding between the stored value and the file system.
        if (tracked is not null
            && tracked.SizeBytes == file.Length
            && tracked.LocalModifiedUtc is { } recorded
            && Math.Abs((recorded.UtcDateTime - file.LastWriteTimeUtc).TotalSeconds) < 1)
        {
            return tracked.LocalHash;
        }

        try
        {
            using var stream = file.OpenRead();
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be opened reports no hash, and the planner then treats it as
            // having no local copy.
            return null;
        }
    }

    // ---- Applying the plan ------------------------------------------------------------------------

    private async Task<int> DownloadAsync(
        string jobId,
        SyncDefinitionRecord definition,
        List<(string relative, DriveItemInfo item)> downloads,
        ConcurrentDictionary<string, string?> outcomes,
        CancellationToken ct)
    {
        if (downloads.Count == 0)
        {
            return 0;
        }

        // The sync folder is created here as well, because a download can be the first thing ever
        // written into it.
        Directory.CreateDirectory(definition.LocalPath);

        var workItems = downloads
            .Select(d => new DownloadWorkItem(d.item.Id, Path.Combine(definition.LocalPath, ToLocalRelative(d.relative)), d.item.Name))
            .ToList();

        // Parent folders can be missing; the transfer expects them to be there already.
        foreach (var work in workItems)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(work.TargetRelativePath)!);
        }

        var options = new DownloadSinkOptions(
            DownloadConflictResolution.Overwrite,
            Conflicts: null,
            TotalItems: workItems.Count,
            DestinationPath: definition.LocalPath,
            OnItemFailed: failure => outcomes[failure.ItemId] = failure.Error,
            OnItemSucceeded: success => outcomes[success.ItemId] = null);

        await _transfers.DownloadAsync(jobId, definition.DriveId, workItems, options, onComplete: null, ct).ConfigureAwait(false);
        // This counts every successful entry in the shared dictionary. At this point only
        // downloads have written to it, since uploads start afterwards.
        return outcomes.Count(static outcome => outcome.Value is null);
    }

    /// <summary>
    /// Sends the local copies up, or records why it did not.
    /// </summary>
    /// <remarks>
    /// Both reasons leave the item untouched and out of the failed tally - one because write access is
    /// switched off, the other because sending changes up needs a Pro licence - so the next pass offers
    /// it again once the gate lifts.
    /// </remarks>
    private async Task<int> UploadAsync(
        string jobId,
        SyncDefinitionRecord definition,
        List<(string relative, FileInfo file)> uploads,
        ConcurrentDictionary<string, string?> outcomes,
        ConcurrentDictionary<string, CreatedRemoteItem> created,
        Dictionary<string, string> withheld,
        CancellationToken ct)
    {
        if (uploads.Count == 0)
        {
            return 0;
        }

        // A missing setting counts as enabled.
        if (!_settings.GetInstallationBool("connectWriteEnabled", fallback: true))
        {
            _logger.LogInformation(
                "Sync {SyncId}: {Count} upload(s) skipped because write access is disabled",
                definition.SyncId, uploads.Count);
            Withhold(uploads, withheld, "Write access is switched off, so this was not sent up.");
            return 0;
        }

        if (!_license.IsFeatureAllowed("sync-bidirectional"))
        {
            _logger.LogInformation(
                "Sync {SyncId}: {Count} upload(s) skipped - sending changes up needs a Pro license; this folder keeps syncing downward",
                definition.SyncId, uploads.Count);
            Withhold(uploads, withheld, "Sending changes up needs a Pro license, so this is still only local.");
            return 0;
        }

        // A null or empty scope falls back to the drive root. If no folder results, the check
        // below stops the uploads.
        var parentId = string.IsNullOrEmpty(definition.ScopeFolderId)
            ? _index.GetRootFolderId(definition.DriveId)
            : definition.ScopeFolderId;
        if (string.IsNullOrEmpty(parentId))
        {
            _logger.LogWarning("Sync {SyncId}: no destination folder could be resolved; {Count} upload(s) were skipped", definition.SyncId, uploads.Count);
            Withhold(uploads, withheld, "No destination folder could be resolved, so this was not sent up.");
            return 0;
        }

        var request = new UploadRequest
        {
            ParentId = parentId,
            Items = uploads.Select(u => new UploadItem
            {
                LocalPath = u.file.FullName,
                DestParentId = parentId,
                FileName = u.file.Name,
                RelativeFolderPath = RemoteFolderOf(u.relative),
            }).ToList(),
        };

        var succeeded = 0;

        await _transfers.RunUploadAsync(
            jobId,
            definition.DriveId,
            request,
            resumeCheckpointJson: null,
            onComplete: null,
            ct,
            onItemFailed: failure => outcomes[UploadKey(failure.ItemKey)] = failure.Error,
            onItemSucceeded: success =>
            {
                outcomes[UploadKey(success.ItemKey)] = null;
                if (success.RemoteItemId is { Length: > 0 } remoteId)
                {
                    // Stored under the raw item key, without the UploadKey prefix.
                    created[success.ItemKey] = new CreatedRemoteItem(remoteId, success.RemoteParentId);
                }

                // The success callback can run concurrently, so the count is incremented
                // atomically.
                Interlocked.Increment(ref succeeded);
            }).ConfigureAwait(false);

        return succeeded;
    }

    private static void Withhold(List<(string relative, FileInfo file)> uploads, Dictionary<string, string> withheld, string reason)
    {
        foreach (var (relative, _) in uploads)
        {
            withheld[relative] = reason;
        }
    }

    /// <summary>
    /// Remembers the items the transfer just made on their way up, so the index would already say
    /// they exist on the drive when the next pass looks.
    /// </summary>
    /// <remarks>
    /// Items without a known parent folder, or whose bytes cannot be read back, are left for the next
    /// pass to find.
    /// </remarks>
    private void RecordCreatedRemotely(
        SyncDefinitionRecord definition,
        SyncPlan plan,
        IReadOnlyDictionary<string, DriveItemInfo> remote,
        IReadOnlyDictionary<string, CreatedRemoteItem> created)
    {
        if (created.Count == 0)
        {
            return;
        }

        var rows = new List<SyncItemRecord>();
        var remoteItems = new List<DriveItemInfo>();

        foreach (var (relative, file) in plan.Uploads)
        {
            // Only items new to the drive are recorded; ones already indexed are written by
            // WriteLedger.
            if (remote.ContainsKey(relative) || !created.TryGetValue(file.FullName, out var createdItem))
            {
                continue;
            }

            if (string.IsNullOrEmpty(createdItem.ParentId))
            {
                continue;
            }

            file.Refresh();
            // The file is re-read, so a copy that vanished or became unreadable since the upload
            // is left for the next pass.
            if (!file.Exists || TransferredHash(file) is not { } hash)
            {
                continue;
            }

            var modified = file.LastWriteTimeUtc;
            remoteItems.Add(new DriveItemInfo
            {
                Id = createdItem.ItemId,
                DriveId = definition.DriveId,
                Name = file.Name,
                ParentId = createdItem.ParentId,
                ParentPath = RemoteParentPathOf(definition, relative),
                IsFolder = false,
                Size = file.Length,
                QuickXorHash = hash,
                LastModified = modified,
                CreatedDateTime = file.CreationTimeUtc,
            });

            rows.Add(new SyncItemRecord
            {
                SyncId = definition.SyncId,
                DriveId = definition.DriveId,
                ItemId = createdItem.ItemId,
                RelativePath = relative,
                RemoteHash = hash,
                LocalHash = HashLocal(file, null),
                RemoteModifiedUtc = ToUtcOffset(modified),
                LocalModifiedUtc = ToUtcOffset(modified),
                SizeBytes = file.Length,
                State = SyncItemState.Synced,
                AttemptCount = 0,
                LastAttemptUtc = DateTimeOffset.UtcNow,
            });
        }

        if (remoteItems.Count > 0)
        {
            _index.InsertItems(definition.DriveId, remoteItems);
        }

        if (rows.Count > 0)
        {
            _sync.UpsertItems(rows);
        }
    }

    /// <summary>
    /// The destination folder of an uploaded item relative to the root of the drive, reproduced from
    /// the same rule the upload uses to place it: the scope folder's own path followed by the folders
    /// above the file, or the scope path on its own when the file sits at the scope root.
    /// </summary>
    private static string RemoteParentPathOf(SyncDefinitionRecord definition, string relative)
    {
        var folder = RemoteFolderOf(relative);
        // Slashes at either end of the scope path are trimmed, so "/docs/" and "docs" produce the
        // same result.
        var scopePath = definition.ScopePath?.Trim('/') ?? string.Empty;
        // Examples with scope "docs": "a/q1.xlsx" gives "docs/a" and "q1.xlsx" gives "docs". With
        // no scope: "a/q1.xlsx" gives "a" and "q1.xlsx" gives an empty string.
        return (scopePath, folder) switch
        {
            ("", null) => string.Empty,
            ("", not null) => folder,
            (not null, null) => scopePath,
            _ => $"{scopePath}/{folder}",
        };
    }

    /// <summary>
    /// The full path an upload carries in its outcome. Nothing else in the transfer result identifies the
    /// local file, so the pair is joined on it; the prefix keeps it clear of anything else that reports
    /// an item id.
    /// </summary>
    private static string UploadKey(string localPath) => $"local:{localPath}";

    /// <summary>
    /// Removes the local copies the plan chose. A copy that cannot be removed is logged and left in place.
    /// </summary>
    private int DeleteLocal(SyncDefinitionRecord definition, SyncPlan plan, CancellationToken ct)
    {
        foreach (var (relative, file) in plan.LocalDeletes)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                file.Delete();
                plan.Deleted.Add(relative);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Sync could not remove the local copy of {Name}", file.Name);
            }
        }

        return plan.Deleted.Count;
    }

    /// <summary>
    /// Brings the ledger in line with what the pass established.
    /// </summary>
    /// <remarks>
    /// Items carried out are recorded synced with their hash; items that failed are recorded as failed
    /// with the same error the job logged, so the two views cannot disagree; and items the user has to
    /// decide on are marked as conflicted. Rows for local copies removed this pass whose remote copy is
    /// gone as well are deleted.
    /// </remarks>
    private int WriteLedger(
        SyncDefinitionRecord definition,
        SyncPlan plan,
        IReadOnlyDictionary<string, DriveItemInfo> remote,
        IReadOnlyDictionary<string, SyncItemRecord> ledger,
        ConcurrentDictionary<string, string?> outcomes,
        IReadOnlyDictionary<string, string> withheld)
    {
        var rows = new List<SyncItemRecord>();
        var conflicted = plan.Conflicts.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var uploadsByRelative = plan.Uploads.ToDictionary(u => u.relative, u => u.file, StringComparer.OrdinalIgnoreCase);
        var downloadsByRelative = plan.Downloads.ToDictionary(d => d.relative, d => d.item, StringComparer.OrdinalIgnoreCase);

        var failed = 0;

        foreach (var (relative, item) in remote)
        {
            ledger.TryGetValue(relative, out var previous);
            var localPath = Path.Combine(definition.LocalPath, ToLocalRelative(relative));
            // The ledger here covers only remotely indexed items. A local-only file gets a row
            // only through RecordCreatedRemotely.
            var localFile = File.Exists(localPath) ? new FileInfo(localPath) : null;

            string? outcomeError = null;
            var hadTransfer = false;
            if (downloadsByRelative.ContainsKey(relative))
            {
                hadTransfer = true;
                outcomes.TryGetValue(item.Id, out outcomeError);
            }
            else if (uploadsByRelative.TryGetValue(relative, out var uploaded))
            {
                hadTransfer = true;
                outcomes.TryGetValue(UploadKey(uploaded.FullName), out outcomeError);
            }

            // A conflict takes precedence over a withheld upload or a transfer outcome.
            if (conflicted.Contains(relative))
            {
                rows.Add(Carry(definition, relative, item.Id, previous, SyncItemState.Conflict, null));
                continue;
            }

            if (withheld.TryGetValue(relative, out var withheldReason))
            {
                rows.Add(Carry(definition, relative, item.Id, previous, SyncItemState.Pending, withheldReason));
                continue;
            }

            // A failure counts only when this pass attempted a transfer for the item.
            if (hadTransfer && outcomeError is not null)
            {
                failed++;
                rows.Add(Carry(definition, relative, item.Id, previous, SyncItemState.Failed, outcomeError));
                continue;
            }

            // What the two sides hold now, rather than what they held when the pass began.
            if (hadTransfer && localFile is not null)
            {
                localFile.Refresh();
                var modified = localFile.LastWriteTimeUtc;

                // After a download the local file carries the remote's content, and after an upload the
                // remote copy was made from it, so its hash stands for the remote's too.
                var remoteHash = TransferredHash(localFile);
                if (remoteHash is not null)
                {
                    // The index is updated as well, so the next pass reads the hash just computed.
                    _index.UpdateItemContent(definition.DriveId, item.Id, remoteHash, localFile.Length);
                }

                rows.Add(new SyncItemRecord
                {
                    SyncId = definition.SyncId,
                    DriveId = definition.DriveId,
                    ItemId = item.Id,
                    RelativePath = relative,
                    RemoteHash = remoteHash,
                    LocalHash = HashLocal(localFile, null),
                    RemoteModifiedUtc = downloadsByRelative.ContainsKey(relative) ? ToUtcOffset(item.LastModified) : previous?.RemoteModifiedUtc,
                    LocalModifiedUtc = ToUtcOffset(modified),
                    SizeBytes = localFile.Length,
                    State = SyncItemState.Synced,
                    AttemptCount = 0,
                    LastAttemptUtc = DateTimeOffset.UtcNow,
                });

                continue;
            }

            if (localFile is null)
            {
                // No local copy and nothing transferred; the row keeps what it had.
                rows.Add(Carry(definition, relative, item.Id, previous, SyncItemState.Pending, null));
                continue;
            }

            // Present on both sides, already in step.
            rows.Add(new SyncItemRecord
            {
                SyncId = definition.SyncId,
                DriveId = definition.DriveId,
                ItemId = item.Id,
                RelativePath = relative,
                RemoteHash = RemoteHashOf(item),
                LocalHash = plan.LocalHashes.GetValueOrDefault(relative) ?? HashLocal(localFile, null),
                RemoteModifiedUtc = ToUtcOffset(item.LastModified),
                LocalModifiedUtc = ToUtcOffset(localFile.LastWriteTimeUtc),
                SizeBytes = localFile.Length,
                State = SyncItemState.Synced,
                AttemptCount = 0,
                LastAttemptUtc = DateTimeOffset.UtcNow,
            });
        }

        if (rows.Count > 0)
        {
            _sync.UpsertItems(rows);
        }

        // Rows for local copies removed this pass whose remote copy is gone as well.
        var removedNow = plan.Deleted
            .Where(relative => !remote.ContainsKey(relative))
            .Select(relative => ledger.TryGetValue(relative, out var previous) ? previous.ItemId : null)
            .Where(id => id is not null)
            .Select(id => id!)
            .ToList();
        if (removedNow.Count > 0)
        {
            _sync.RemoveItems(definition.SyncId, removedNow);
        }

        return failed;
    }

    private static SyncItemRecord Carry(
        SyncDefinitionRecord definition,
        string relative,
        string itemId,
        SyncItemRecord? previous,
        SyncItemState state,
        string? error) => new()
        {
            SyncId = definition.SyncId,
            DriveId = definition.DriveId,
            ItemId = itemId,
            RelativePath = relative,
            RemoteHash = previous?.RemoteHash,
            LocalHash = previous?.LocalHash,
            RemoteModifiedUtc = previous?.RemoteModifiedUtc,
            LocalModifiedUtc = previous?.LocalModifiedUtc,
            SizeBytes = previous?.SizeBytes ?? 0,
            State = state,
            AttemptCount = (previous?.AttemptCount ?? 0) + (state == SyncItemState.Failed ? 1 : 0),
            LastAttemptUtc = DateTimeOffset.UtcNow,
            LastError = error ?? (state == SyncItemState.Failed ? previous?.LastError : null),
        };

    private static string? RemoteHashOf(DriveItemInfo item) => item.QuickXorHash;

    /// <summary>
    /// Computes the content hash of a local file that has just been carried out - the same quickXorHash
    /// the indexer reads from the drive - so the row the next pass reconciles against holds a value in the
    /// very field the drive carries. Null only when the bytes could not be read, which leaves the next pass
    /// to treat the file normally.
    /// </summary>
    private static string? TransferredHash(FileInfo file)
    {
        try
        {
            return QuickXorHash.ComputeFile(file.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string ToLocalRelative(string relative) => relative.Replace('/', Path.DirectorySeparatorChar);

    private static string? RemoteFolderOf(string relative)
    {
        var slash = relative.LastIndexOf('/');
        // The slash must be past index 0. "a/b.txt" gives "a", "b.txt" gives null, and "/b.txt"
        // also gives null, so a file at the scope root carries no folder.
        return slash > 0 ? relative[..slash] : null;
    }

    private static string? DescribeOutcome(SyncPlan plan, int failed)
    {
        var notes = new List<string>();
        if (plan.Conflicts.Count > 0)
        {
            notes.Add($"{plan.Conflicts.Count} item(s) need a decision");
        }

        if (failed > 0)
        {
            notes.Add($"{failed} item(s) failed");
        }

        return notes.Count == 0 ? null : string.Join("; ", notes);
    }

    /// <summary>
    /// A timestamp as a UTC <see cref="DateTimeOffset"/>; null stays null.
    /// </summary>
    private static DateTimeOffset? ToUtcOffset(DateTime? value) => value.HasValue
        ? new DateTimeOffset(value.Value.ToUniversalTime(), TimeSpan.Zero)
        : null;

    private static string Describe(SyncPlan plan) =>
        $"{plan.Downloads.Count} down, {plan.Uploads.Count} up, {plan.LocalDeletes.Count} to remove locally, {plan.Conflicts.Count} conflicted";

    /// <summary>Where a file the sync has just sent up now sits remotely.</summary>
    private sealed record CreatedRemoteItem(string ItemId, string? ParentId);

    private sealed class SyncPlan
    {
        public List<(string relative, DriveItemInfo item)> Downloads { get; } = [];
        public List<(string relative, FileInfo file)> Uploads { get; } = [];
        public List<(string relative, FileInfo file)> LocalDeletes { get; } = [];
        public List<string> Conflicts { get; } = [];
        public List<string> Deleted { get; } = [];

        /// <summary>
        /// Hashes computed for local files during planning. Kept so the ledger written at the end of the
        /// pass can record what was actually on disk, without hashing the tree a second time.
        /// </summary>
        public Dictionary<string, string> LocalHashes { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
