using FenneRia.Common.Models.Sync;
using FenneRia.Connect.Common;
using FenneRia.Connect.Common.Sync;
using FenneRia.Connect.Core.Policy;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Operations;
using Microsoft.Extensions.Logging;

namespace FenneRia.Connect.Core.Capabilities;

/// <summary>
/// The sync capability. Everything it reports comes off durable state
/// already on disk, so none of it needs a Microsoft Graph round trip.
/// </summary>
public sealed class SyncCapability : ISyncCapability
{
    private readonly ISyncService _sync;
    private readonly ILocalContentSearch _localSearch;
    private readonly IDriveIndexRepository _index;
    private readonly ISiteRepository _sites;
    private readonly ConnectWorkspace _workspace;
    private readonly ICapabilityPolicy _policy;
    private readonly ILogger<SyncCapability> _logger;

    public SyncCapability(
        ISyncService sync,
        ILocalContentSearch localSearch,
        IDriveIndexRepository index,
        ISiteRepository sites,
        ConnectWorkspace workspace,
        ICapabilityPolicy policy,
        ILogger<SyncCapability> logger)
    {
        _sync = sync;
        _localSearch = localSearch;
        _index = index;
        _sites = sites;
        _workspace = workspace;
        _policy = policy;
        _logger = logger;
    }

    public Task<CapabilityResult<ListSyncsResponse>> ListSyncsAsync(
        CapabilityContext context, CancellationToken cancellationToken)
    {
        var denied = _policy.Authorize(RiskClass.Read, context);
        if (denied is not null)
            return Task.FromResult(CapabilityResult<ListSyncsResponse>.Fail(denied));

        // Every definition, enabled or not: a disabled sync still has to be
        // visible, or MCP could not show why a machine is not keeping up.
        IReadOnlyList<SyncSummary> syncs = _sync.GetDefinitions(enabledOnly: false)
            .Where(definition => _policy.AuthorizeDrive(definition.DriveId, context) is null)
            .Select(Project)
            .ToList();

        return Task.FromResult(
            CapabilityResult<ListSyncsResponse>.Ok(new ListSyncsResponse(syncs)));
    }

    public Task<CapabilityResult<SyncSummary>> CreateSyncAsync(
        CreateSyncRequest request, CapabilityContext context, CancellationToken cancellationToken)
    {
        // Bringing SharePoint to the machine changes nothing the service
        // owns; pushing local files up is the higher-risk direction.
        var risk = request.Direction == SyncDirectionChoice.Upload
            ? RiskClass.RemoteWrite
            : RiskClass.LocalWrite;
        // The entitlement check only runs when the risk check passes, because ?? stops at the
        // first denial.
        var denied = _policy.Authorize(risk, context) ?? _policy.AuthorizeEntitlement(context);
        if (denied is not null)
            return Task.FromResult(CapabilityResult<SyncSummary>.Fail(denied));

        // Access to the library is checked before the local path and folder are resolved. A denied
        // caller therefore learns nothing about which folders the index holds.
        if (_policy.AuthorizeDrive(request.DriveId, context) is { } deniedDrive)
            return Task.FromResult(CapabilityResult<SyncSummary>.Fail(deniedDrive));

        // The machine-local root is configuration, not an MCP argument: a
        // remote client never names the directory files land in.
        if (!_workspace.TryResolve(request.LocalPath, out var localRoot, out var workspaceError))
            return Task.FromResult(CapabilityResult<SyncSummary>.Fail(
                CapabilityErrorCode.ConstraintViolation, workspaceError!));

        // Whitespace-only values count as absent, so "  " is treated the same as null.
        var hasFolderId = !string.IsNullOrWhiteSpace(request.ScopeFolderId);
        var hasPath = !string.IsNullOrWhiteSpace(request.ScopePath);

        // Two ways to name the folder, but only one: an id already pins the
        // exact folder, so a path alongside it would be a second opinion the
        // capability would have to choose between.
        if (hasFolderId && hasPath)
            return Task.FromResult(CapabilityResult<SyncSummary>.Fail(
                CapabilityErrorCode.BadRequest,
                "Supply at most one of the folder id or the folder path."));

        var scopeFolderId = request.ScopeFolderId;
        // With neither id nor path given, the scope path stays empty and the sync covers the whole
        // library.
        var scopePath = request.ScopePath ?? string.Empty;

        // A path naming a folder the index has never seen must fail here.
        // Creating the sync anyway would log "Created sync" as an outcome MCP
        // reports, and the failure would only surface at the next StartSync,
        // somewhere that no longer knows who asked.
        if (hasPath)
        {
            scopeFolderId = IndexFolderResolver.ResolveFolderIdByPath(_index, request.DriveId, request.ScopePath);
            if (scopeFolderId is null)
                return Task.FromResult(CapabilityResult<SyncSummary>.Fail(
                    CapabilityErrorCode.TargetNotFound, "No indexed folder at that path.",
                    remediationHint: "Refresh the index for this library, then create the sync."));

            // Leading and trailing slashes are dropped so the stored scope is relative, e.g.
            // "/Reports/Q1/" becomes "Reports/Q1".
            scopePath = request.ScopePath!.Trim('/');
        }
        else if (hasFolderId)
        {
            if (!IndexFolderResolver.IsKnownFolder(_index, request.DriveId, request.ScopeFolderId))
                return Task.FromResult(CapabilityResult<SyncSummary>.Fail(
                    CapabilityErrorCode.TargetNotFound, "No indexed folder with that id.",
                    remediationHint: "List the folder first, or refresh the index for this library."));

            // When the folder is given by id, the path is looked up only so it can be shown in
            // messages. If no path is found it falls back to empty, the same as a whole-library
            // sync.
            scopePath = _index.ResolveFolderPath(request.DriveId, request.ScopeFolderId) ?? string.Empty;
        }

        // An unknown library leaves the site id empty rather than failing creation.
        var library = _sites.GetLibrary(request.DriveId);
        var definition = _sync.CreateDefinition(
            request.DriveId,
            scopeFolderId,
            scopePath,
            localRoot,
            request.Direction == SyncDirectionChoice.Upload
                ? SyncDirection.UploadOnly
                : SyncDirection.DownloadOnly,
            request.IntervalMinutes,
            siteId: library?.SiteId ?? string.Empty);

        _logger.LogInformation(
            "Connect created sync {SyncId} {CorrelationId} {ClientName}",
            definition.SyncId, context.CorrelationId, context.ClientName);

        // Creating the sync makes nothing appear on disk: the first pass runs
        // when the worker starts it, which is what StartSync is for.
        return Task.FromResult(CapabilityResult<SyncSummary>.Ok(Project(definition)));
    }

    public Task<CapabilityResult<StartSyncResponse>> StartSyncAsync(
        string syncId, CapabilityContext context, CancellationToken cancellationToken)
    {
        // Starting is rated RemoteWrite whatever the sync's direction, because the stored
        // definition is only loaded after this check.
        var denied = _policy.Authorize(RiskClass.RemoteWrite, context);
        if (denied is not null)
            return Task.FromResult(CapabilityResult<StartSyncResponse>.Fail(denied));

        var definition = _sync.GetDefinition(syncId);
        if (definition is null)
            return Task.FromResult(CapabilityResult<StartSyncResponse>.Fail(
                CapabilityErrorCode.TargetNotFound, "No sync with that id."));

        if (_policy.AuthorizeDrive(definition.DriveId, context) is { } deniedDrive)
            return Task.FromResult(CapabilityResult<StartSyncResponse>.Fail(deniedDrive));

        // The id the service hands back belongs to the pass it started, not
        // to this folder.
        var jobId = _sync.StartSync(syncId);
        if (jobId is null)
            return Task.FromResult(CapabilityResult<StartSyncResponse>.Fail(
                CapabilityErrorCode.InternalError, "The sync could not be started."));

        // The correlation id a caller follows is the id of this pass, not the sync id. Two starts
        // of the same sync therefore get different ids.
        var correlationId = jobId;
        // An empty scope path means the sync covers the whole library, so the message names the
        // library instead.
        var where = string.IsNullOrEmpty(definition.ScopePath) ? "the library" : definition.ScopePath;
        return Task.FromResult(CapabilityResult<StartSyncResponse>.Ok(
            new StartSyncResponse(correlationId,
                $"Syncing {where}; follow job {jobId}.")));
    }

    public Task<CapabilityResult<SyncConflictsResponse>> GetConflictsAsync(
        string syncId, CapabilityContext context, CancellationToken cancellationToken)
    {
        var denied = _policy.Authorize(RiskClass.Read, context);
        if (denied is not null)
            return Task.FromResult(CapabilityResult<SyncConflictsResponse>.Fail(denied));

        var definition = _sync.GetDefinition(syncId);
        // When no definition exists, there is no library to check access against, and the item
        // lookup below simply returns no conflicts.
        if (definition is not null && _policy.AuthorizeDrive(definition.DriveId, context) is { } deniedDrive)
            return Task.FromResult(CapabilityResult<SyncConflictsResponse>.Fail(deniedDrive));

        // Conflicts are read from the stored item states, so nothing here
        // adds remote pressure or local writes.
        var conflicts = _sync.GetItems(syncId, SyncItemState.Conflict)
            .Select(item => new FenneRia.Connect.Common.Sync.SyncConflict(item.ItemId, item.RelativePath, item.LastError))
            .ToList();

        return Task.FromResult(
            CapabilityResult<SyncConflictsResponse>.Ok(new SyncConflictsResponse(syncId, conflicts)));
    }

    // Settling a conflict discards one of the two copies of the same file,
    // so the risk class says which copy that costs: keeping the machine's
    // copy overwrites the SharePoint version.
    public Task<CapabilityResult<ResolveConflictResponse>> ResolveConflictAsync(
        ResolveConflictRequest request, CapabilityContext context, CancellationToken cancellationToken)
    {
        // Keeping the local copy overwrites the SharePoint version, so that choice needs Admin.
        // Keeping the remote copy only replaces a file on this machine, so LocalWrite is enough.
        var risk = request.Resolution == ConflictResolution.Local
            ? RiskClass.Admin
            : RiskClass.LocalWrite;
        var denied = _policy.Authorize(risk, context) ?? _policy.AuthorizeEntitlement(context);
        if (denied is not null)
            return Task.FromResult(CapabilityResult<ResolveConflictResponse>.Fail(denied));

        var definition = _sync.GetDefinition(request.SyncId);
        if (definition is null)
            return Task.FromResult(CapabilityResult<ResolveConflictResponse>.Fail(
                CapabilityErrorCode.TargetNotFound, "No sync definition with that id."));

        if (_policy.AuthorizeDrive(definition.DriveId, context) is { } deniedDrive)
            return Task.FromResult(CapabilityResult<ResolveConflictResponse>.Fail(deniedDrive));

        // Every currently known conflict, matched locally, so an id that is
        // no longer in conflict fails cleanly here.
        var conflicts = _sync.GetItems(request.SyncId, SyncItemState.Conflict);
        var side = request.Resolution == ConflictResolution.Local
            ? SyncConflictSide.Local
            : SyncConflictSide.Remote;
        // A missing match here is only used by the dry run. The real path relies on
        // ResolveConflict's own result instead.
        var conflict = conflicts.FirstOrDefault(item => item.ItemId == request.ItemId);

        // Checked before the mutation it describes: a dry run that names the
        // path of a plan rather than of the item would be worse than none.
        if (request.DryRun)
        {
            return Task.FromResult(conflict is null
                ? CapabilityResult<ResolveConflictResponse>.Fail(
                    CapabilityErrorCode.TargetNotFound, "That item is not in conflict under this sync.",
                    remediationHint: "List the conflicts for this sync and use an item id from it.")
                : CapabilityResult<ResolveConflictResponse>.Ok(new ResolveConflictResponse(
                    request.SyncId, request.ItemId, JobId: null, Applied: false,
                    Summary: request.Resolution == ConflictResolution.Local
                        ? $"Would send this machine's copy of {conflict.RelativePath} up, overwriting the SharePoint version."
                        : $"Would bring the SharePoint copy of {conflict.RelativePath} down, overwriting the local file.")));
        }

        // A false result covers an item that stopped being in conflict between the listing above
        // and this call.
        if (!_sync.ResolveConflict(request.SyncId, request.ItemId, side))
            return Task.FromResult(CapabilityResult<ResolveConflictResponse>.Fail(
                CapabilityErrorCode.TargetNotFound, "That item is not in conflict under this sync.",
                remediationHint: "List the conflicts for this sync and use an item id from it."));

        // Queued behind a sync already running, it moves the moment that one
        // finishes; nothing else has to notice.
        var correlationId = _sync.StartSync(request.SyncId);
        var kept = request.Resolution == ConflictResolution.Local ? "local" : "remote";
        return Task.FromResult(CapabilityResult<ResolveConflictResponse>.Ok(
            new ResolveConflictResponse(request.SyncId, request.ItemId, correlationId,
                Applied: true,
                Summary: correlationId is null
                    ? $"Kept the {kept} copy. It moves on this sync's next pass."
                    : $"Kept the {kept} copy; pass {correlationId} is carrying it out.")));
    }

    public Task<CapabilityResult<SyncSummary>> UpdateSyncAsync(
        UpdateSyncRequest request, CapabilityContext context, CancellationToken cancellationToken)
    {
        // Switching a sync to upload lets it write to SharePoint; any other
        // change only affects what lands on this machine.
        var risk = request.Direction == SyncDirectionChoice.Upload ? RiskClass.RemoteWrite : RiskClass.LocalWrite;
        var denied = _policy.Authorize(risk, context);
        if (denied is not null)
            return Task.FromResult(CapabilityResult<SyncSummary>.Fail(denied));

        // The request must name at least one field, because an update that changes nothing would
        // still return success. This check comes after the risk check, so a denied caller gets the
        // denial first.
        if (request.Enabled is null && request.IntervalMinutes is null && request.Direction is null)
            return Task.FromResult(CapabilityResult<SyncSummary>.Fail(
                CapabilityErrorCode.BadRequest,
                "Name at least one of enabled, intervalMinutes or direction."));

        // Reconfiguring a sync re-plans the work it does for future passes.
        denied = _policy.AuthorizeEntitlement(context);
        if (denied is not null)
            return Task.FromResult(CapabilityResult<SyncSummary>.Fail(denied));

        var existing = _sync.GetDefinition(request.SyncId);
        if (existing is null)
            return Task.FromResult(CapabilityResult<SyncSummary>.Fail(
                CapabilityErrorCode.TargetNotFound, "No sync definition with that id."));

        if (_policy.AuthorizeDrive(existing.DriveId, context) is { } deniedDrive)
            return Task.FromResult(CapabilityResult<SyncSummary>.Fail(deniedDrive));

        // An unset direction maps to null, which leaves the stored direction unchanged.
        SyncDirection? direction = request.Direction switch
        {
            SyncDirectionChoice.Upload => SyncDirection.UploadOnly,
            SyncDirectionChoice.Download => SyncDirection.DownloadOnly,
            _ => null
        };

        var definition = _sync.UpdateDefinition(
            request.SyncId, request.Enabled, request.IntervalMinutes, direction);

        // The existence check above makes a null here a vanishing write, not
        // an ordinary case.
        return Task.FromResult(definition is null
            ? CapabilityResult<SyncSummary>.Fail(
                CapabilityErrorCode.TargetNotFound, "No sync definition with that id.")
            : CapabilityResult<SyncSummary>.Ok(Project(definition)));
    }

    public Task<CapabilityResult<DeleteSyncResponse>> DeleteSyncAsync(
        string syncId, CapabilityContext context, CancellationToken cancellationToken)
    {
        // Stopping a sync changes no file locally or remotely: the files
        // already synced are left where they are.
        var denied = _policy.Authorize(RiskClass.LocalWrite, context);
        if (denied is not null)
            return Task.FromResult(CapabilityResult<DeleteSyncResponse>.Fail(denied));

        denied = _policy.AuthorizeEntitlement(context);
        if (denied is not null)
            return Task.FromResult(CapabilityResult<DeleteSyncResponse>.Fail(denied));

        var definition = _sync.GetDefinition(syncId);
        if (definition is null)
            return Task.FromResult(CapabilityResult<DeleteSyncResponse>.Fail(
                CapabilityErrorCode.TargetNotFound, "No sync definition with that id."));

        if (_policy.AuthorizeDrive(definition.DriveId, context) is { } deniedDrive)
            return Task.FromResult(CapabilityResult<DeleteSyncResponse>.Fail(deniedDrive));

        // The count is taken before deletion, because afterwards the tracked items can no longer
        // be counted for the log and the response.
        var trackedItems = _sync.GetItems(syncId).Count;
        _sync.DeleteDefinition(syncId);

        _logger.LogInformation(
            "Sync {SyncId} removed with {Count} tracked item(s); local files were left in place",
            syncId, trackedItems);

        // The local path comes from the definition read before deletion, so the message can still
        // name it after the record is gone.
        var where = string.IsNullOrEmpty(definition.ScopePath) ? "the library" : definition.ScopePath;
        return Task.FromResult(CapabilityResult<DeleteSyncResponse>.Ok(
            new DeleteSyncResponse(syncId, trackedItems,
                $"Stopped syncing {where}. The {trackedItems} file(s) already in " +
                $"{definition.LocalPath} were left where they are.")));
    }

    // The one capability here that reads files rather than stored state: it
    // searches inside the machine-local working directories of synced
    // folders. It never reaches the cloud, so a tenant-wide scope is refused.
    public async Task<CapabilityResult<SearchContentResponse>> SearchContentAsync(
        SearchContentRequest request, CapabilityContext context, CancellationToken cancellationToken)
    {
        var denied = _policy.Authorize(RiskClass.Read, context);
        if (denied is not null)
            return CapabilityResult<SearchContentResponse>.Fail(denied);

        if (string.IsNullOrWhiteSpace(request.Query))
            return CapabilityResult<SearchContentResponse>.Fail(
                CapabilityErrorCode.BadRequest, "A query is required.");

        // Very long queries are refused before any file is read.
        if (request.Query.Length > 512)
            return CapabilityResult<SearchContentResponse>.Fail(
                CapabilityErrorCode.BadRequest,
                $"A query may be at most {512} characters.");

        // Tenant-wide search is refused before any sync is loaded, because this capability only
        // reads files on this machine.
        if (request.Scope == ContentSearchScope.Tenant)
            return CapabilityResult<SearchContentResponse>.Fail(
                CapabilityErrorCode.InvalidArgument, "Tenant-wide content search is not available yet.",
                remediationHint: "Search the files you have synced with scope 'local', or search by name.");

        // The caller's limit is clamped before use, so the per-root arithmetic below always works
        // from a bounded value.
        var limit = PageCursor.ClampLimit(request.Limit);

        // Every sync of this machine is already an opt-in list of roots, so
        // there is no separate allowlist to find and be wrong about.
        var definitions = _sync.GetDefinitions(enabledOnly: false)
            .Where(definition => request.SyncId is null || definition.SyncId == request.SyncId)
            .Where(definition => _policy.AuthorizeDrive(definition.DriveId, context) is null)
            .ToList();

        // An unknown SyncId lands here too, because the filter above leaves nothing. So does a
        // machine whose only syncs are on denied libraries.
        if (definitions.Count == 0)
            return CapabilityResult<SearchContentResponse>.Ok(new SearchContentResponse(
                Array.Empty<ContentMatch>(), ContentSearchScope.Local,
                "Nothing is synced to this machine, so there was nothing to search inside. " +
                "Create a sync first, or search by name instead."));

        var matches = new List<ContentMatch>();
        foreach (var definition in definitions)
        {
            // This is checked before each root, so once the limit is reached no further roots are
            // searched.
            if (matches.Count >= limit)
                break;

            // Each root is asked only for what is left of the overall limit. With a limit of 20
            // and 15 matches already gathered, this root may return at most 5, so the total never
            // exceeds the limit.
            var hits = await _localSearch.SearchAsync(
                definition.LocalPath, request.Query, limit - matches.Count, cancellationToken).ConfigureAwait(false);

            // Resolving each hit back to its item is a per-definition lookup,
            // not a query per hit: at this point a hit is a path on disk.
            // GroupBy guards against two tracked rows sharing a path, which
            // would otherwise make building the lookup fail.
            var itemsByPath = _sync.GetItems(definition.SyncId)
                .GroupBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var hit in hits)
            {
                // Hits come back as full paths on disk, but tracked items are keyed by a path
                // relative to the sync root with forward slashes, so the separator is normalised
                // before the lookup. For example, a root of C:\Sync\Docs and a hit at
                // C:\Sync\Docs\Reports\q1.txt give "Reports/q1.txt".
                var rel = Path.GetRelativePath(definition.LocalPath, hit.FullPath)
                    .Replace(Path.DirectorySeparatorChar, '/');
                // A file on disk that no tracked item matches is still reported. Its item key and
                // web URL are then null rather than the hit being dropped.
                itemsByPath.TryGetValue(rel, out var item);

                matches.Add(new ContentMatch(
                    Id: item is null ? null : new ItemRef(definition.DriveId, item.ItemId).Key,
                    Name: Path.GetFileName(hit.FullPath),
                    RelativePath: rel,
                    Provider: hit.Provider,
                    WebUrl: WebUrlFor(definition.DriveId, item?.ItemId)));
            }
        }

        return CapabilityResult<SearchContentResponse>.Ok(new SearchContentResponse(
            matches, ContentSearchScope.Local, DescribeCoverage(definitions.Count)));
    }

    // The honest description of what was searched, and of what a caller
    // should not conclude from a miss. The OS index case is worth naming
    // because a freshly written or renamed file may not have been seen yet.
    private string DescribeCoverage(int definitionCount)
    {
        // For example, a count of 1 gives "1 synced folder" and a count of 3 gives "3 synced
        // folders".
        var folders = definitionCount == 1 ? "1 synced folder" : $"{definitionCount} synced folders";
        // The wording depends on how the search ran. An index can lag behind recent writes, while
        // reading files directly misses text inside compressed formats.
        return _localSearch.HasOsIndex
            ? $"Searched inside {folders} using this machine's content index, which may not yet have seen files synced in the last few minutes. Files not synced here were not searched."
            : $"Searched inside {folders} by reading files directly, which finds text in plain-text formats but not inside compressed documents such as Word or Excel. Files not synced here were not searched.";
    }

    // The indexed item's stored URL, when the hit maps back to an item.
    private string? WebUrlFor(string driveId, string? itemId)
        => itemId is null ? null : _index.GetItem(driveId, itemId)?.WebUrl;

    // A definition does not name its site or library. Those are read from
    // the site store, which is already on disk, so no extra Graph call.
    private SyncSummary Project(SyncDefinitionRecord definition)
    {
        // States with no items are absent from the counts, so GetValueOrDefault reports them as 0.
        IReadOnlyDictionary<SyncItemState, int> counts = _sync.CountByState(definition.SyncId);
        var library = _sites.GetLibrary(definition.DriveId);
        // Without a known library there is no site id to look up, so the site stays null as well.
        var site = library is null ? null : _sites.GetSiteMeta(library.SiteId);

        return new SyncSummary(
            SyncId: definition.SyncId,
            DriveId: definition.DriveId,
            SiteName: site?.Item1,
            LibraryName: library?.LibraryName,
            ScopePath: definition.ScopePath,
            LocalPath: definition.LocalPath,
            Direction: definition.Direction == SyncDirection.UploadOnly
                ? SyncDirectionChoice.Upload
                : SyncDirectionChoice.Download,
            Enabled: definition.Enabled,
            IntervalMinutes: definition.IntervalMinutes,
            LastSyncAt: definition.LastSyncUtc,
            LastStatus: definition.LastSyncStatus.ToString(),
            SyncedCount: counts.GetValueOrDefault(SyncItemState.Synced),
            PendingCount: counts.GetValueOrDefault(SyncItemState.Pending),
            ConflictCount: counts.GetValueOrDefault(SyncItemState.Conflict),
            FailedCount: counts.GetValueOrDefault(SyncItemState.Failed));
    }
}
