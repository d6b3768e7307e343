using System.Text.Json;
using FenneRia.Common.Models;
using FenneRia.Common.Models.Search;
using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Search;

public sealed class FileManagerSearchService : IFileManagerSearchService
{
    private const string NotImplementedMessage = "Advanced Search query layer lands in I002.";
    private const int MaxEntriesPerSurface = 10;
    private const int MaxConcurrentDriveQueries = 4;
    private const int MaxConcurrentSiteQueries = 4;
    private const long DefaultLargeFileThresholdBytes = 1_073_741_824L;   // 1 GiB
    private const int DefaultStaleThresholdDays = 730;

    private readonly Settings.ISettingsService _settingsService;
    private readonly IDriveIndexRepository _driveIndexRepository;
    private readonly ISiteRepository _siteRepository;
    private readonly IRecycleBinItemsRepository _recycleBinItemsRepository;
    private readonly object _recentSearchesLock = new();

    private static readonly IReadOnlyDictionary<string, LibraryRef> EmptyLibraryMap =
        new Dictionary<string, LibraryRef>();
    // JsonSerializerOptions instances cache reflection metadata per-property;
    // building one per call would dominate the recent-searches hot path.
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public FileManagerSearchService(
        Settings.ISettingsService settingsService,
        IDriveIndexRepository driveIndexRepository,
        ISiteRepository siteRepository,
        IRecycleBinItemsRepository recycleBinItemsRepository)
    {
        _settingsService = settingsService;
        _driveIndexRepository = driveIndexRepository;
        _siteRepository = siteRepository;
        _recycleBinItemsRepository = recycleBinItemsRepository;
    }

    public ValueTask<SearchResultSet> SearchAsync(
        SearchCriteria criteria,
        SearchContext context,
        CancellationToken cancellationToken,
        IProgress<SearchProgress>? progress = null)
        => criteria.Surface switch
        {
            SearchSurface.Files => SearchFilesAsync(criteria, context, cancellationToken, progress),
            SearchSurface.Storage => SearchStorageAsync(criteria, context, cancellationToken, progress),
            SearchSurface.RecycleBin => SearchRecycleBinAsync(criteria, context, cancellationToken, progress),
            _ => throw new NotSupportedException($"Unknown search surface: {criteria.Surface}"),
        };

    /// <summary>
    /// Returns an empty, non-partial result when the scope resolves to no drive.
    /// </summary>
    private async ValueTask<SearchResultSet> SearchFilesAsync(
        SearchCriteria criteria,
        SearchContext context,
        CancellationToken cancellationToken,
        IProgress<SearchProgress>? progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // UTC, zero-offset — the projection below produces
        // DateTimeOffset.ToUniversalTime() output, and mixing the local
        // offset here would let the StartedAt/CompletedAt subtraction
        // diverge from the row timestamps.
        var startedAt = DateTimeOffset.UtcNow;

        var (targets, libraryByDrive) = ResolveTargets(criteria, context);
        if (targets.Count == 0)
        {
            return new SearchResultSet
            {
                SearchId = Guid.NewGuid(),
                Criteria = criteria,
                Items = Array.Empty<SearchResultItem>(),
                TotalCount = 0,
                IsPartial = false,
                PartialReason = null,
                StartedAt = startedAt,
                CompletedAt = DateTimeOffset.UtcNow,
            };
        }

        // SharePoint identity (siteId, siteName) lives on Sites, not Libraries; one
        // batched lookup keeps the projection to a single DB round trip for the
        // whole result set rather than one per row.
        var siteByDrive = _siteRepository.GetSitesByDriveIds(
            targets.Select(t => t.driveId).Distinct());

        // Bounded parallelism: storage / library scope can easily span
        // many drives, and each per-drive query opens its own SQLite
        // connection. 4 keeps the I/O responsive without saturating the
        // pool.
        var completedCount = 0;
        // The semaphore size is capped at the target count. For example, two drives give a
        // semaphore of 2 rather than 4. Math.Min never sees zero here, because the empty-target
        // case has already returned.
        using var throttle = new SemaphoreSlim(
            Math.Min(MaxConcurrentDriveQueries, targets.Count));
        // Every target gets its own task up front, and the semaphore limits how many run their
        // query at once. Task.WhenAll keeps results in target order, so the merged items follow
        // drive order rather than completion order.
        var perDriveResults = await Task.WhenAll(targets.Select(target => RunPerDriveQueryAsync(
                target.driveId,
                target.scopePath,
                criteria,
                throttle,
                cancellationToken,
                onCompleted: progress is null
                    ? null
                    : () =>
                    {
                        // Completions arrive from thread-pool threads in any order, so the counter
                        // is bumped atomically. Each report carries a unique running count from 1
                        // up to targets.Count, but the reports themselves may reach the consumer
                        // out of order.
                        var done = Interlocked.Increment(ref completedCount);
                        progress.Report(new SearchProgress(done, targets.Count));
                    })))
            .ConfigureAwait(false);

        var allItems = new List<SearchResultItem>();
        var failures = new List<string>();
        // A failed drive contributes no rows, only a "driveId: message" entry. One failure
        // therefore marks the set partial without discarding the other drives.
        foreach (var (driveId, items, failure) in perDriveResults)
        {
            if (failure is not null)
            {
                failures.Add($"{driveId}: {failure}");
                continue;
            }
            allItems.AddRange(items.Select(row =>
                ProjectItem(row, libraryByDrive, siteByDrive)));
        }

        // Possible-duplicates filter lives in the service layer (I003): the
        // flag is set per call from scratch, and only flagged rows are kept.
        if (criteria.PossibleDuplicatesOnly)
        {
            // Flagging runs after all drives are merged, so candidates are matched across
            // libraries and sites, not only within one drive. Folders and unmatched files are
            // removed from the result here.
            allItems = FlagDuplicateCandidates(allItems).ToList();
        }

        return new SearchResultSet
        {
            SearchId = Guid.NewGuid(),
            Criteria = criteria,
            Items = allItems,
            TotalCount = allItems.Count,
            IsPartial = failures.Count > 0,
            PartialReason = failures.Count > 0 ? string.Join("; ", failures) : null,
            StartedAt = startedAt,
            CompletedAt = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// Group files that share a (case-folded filename, SizeBytes). A group with
    /// 2+ members is a candidate and is returned tagged; singletons are dropped.
    /// Group ids are stable within a call but not across calls — the UI uses
    /// them purely to render "2 of 2" tails on the filename cell.
    /// </summary>
    private static IReadOnlyList<SearchResultItem> FlagDuplicateCandidates(
        IReadOnlyList<SearchResultItem> items)
    {
        // Folders share names like "node_modules" but are
        // expected to appear at multiple depths — they're never duplicates
        // in the sense the user cares about, so we only flag files. This
        // also avoids matching folders that happen to share (name, size=null).
        // Group key is (filename + size) for exact duplicate detection.
        // Group ordering follows the first member's index so the resulting set
        // is deterministic.
        var groups = new Dictionary<(string nameKey, long? size), List<int>>();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item.IsFolder) continue;
            // The key is an upper-invariant name plus the size. For example, "Report.PDF" at 2048
            // bytes and "report.pdf" at 2048 bytes share a group, while the same name at 2049
            // bytes does not. Two files with a null size and the same name also match.
            var key = (item.Name.ToUpperInvariant(), item.SizeBytes);
            if (!groups.TryGetValue(key, out var indices))
            {
                indices = new List<int>();
                groups[key] = indices;
            }
            indices.Add(i);
        }

        var groupIdByIndex = new int?[items.Count];
        var nextId = 1;
        // Groups are numbered in the order of their first member's index. For example, groups
        // first seen at indices 5 and 2 get ids 2 and 1 respectively. Repeating the call on the
        // same input therefore gives the same ids.
        foreach (var indices in groups.Values.Where(g => g.Count >= 2).OrderBy(g => g[0]))
        {
            var groupId = nextId++;
            foreach (var i in indices)
            {
                groupIdByIndex[i] = groupId;
            }
        }

        var outItems = new List<SearchResultItem>();
        for (var i = 0; i < items.Count; i++)
        {
            if (groupIdByIndex[i] is { } gid)
            {
                // The item is copied with the flag set. Input items are left unchanged, and output
                // keeps the original relative order of the kept rows.
                outItems.Add(items[i] with { IsDuplicateCandidate = true, DuplicateCandidateGroupId = gid });
            }
        }
        return outItems;
    }

    /// <summary>
    /// This reports the number of units that progress will count, which is sites for the recycle
    /// bin and drives otherwise. It does so without running any query.
    /// </summary>
    public int ResolveTargetCount(SearchCriteria criteria, SearchContext context)
        => criteria.Surface == SearchSurface.RecycleBin
            ? ResolveRecycleBinSiteIds(criteria, context).Count
            : ResolveTargets(criteria, context).targets.Count;

    private (IReadOnlyList<(string driveId, string? scopePath)> targets,
             IReadOnlyDictionary<string, LibraryRef> libraryByDrive) ResolveTargets(
        SearchCriteria criteria, SearchContext context)
    {
        switch (criteria.Scope)
        {
            case SearchScope.ThisFolder:
            {
                if (string.IsNullOrEmpty(context.CurrentDriveId))
                    return (Array.Empty<(string, string?)>(), EmptyLibraryMap);
                // Only this scope forwards the current folder path. CurrentLibrary uses the same
                // drive with a null path, which widens the search to the whole drive.
                var t = new[] { (driveId: context.CurrentDriveId, scopePath: context.CurrentScopePath) };
                return (t, BuildLibraryMapForSingleDrive(context.CurrentDriveId));
            }
            case SearchScope.CurrentLibrary:
            {
                if (string.IsNullOrEmpty(context.CurrentDriveId))
                    return (Array.Empty<(string, string?)>(), EmptyLibraryMap);
                var t = new[] { (driveId: context.CurrentDriveId, scopePath: (string?)null) };
                return (t, BuildLibraryMapForSingleDrive(context.CurrentDriveId));
            }
            case SearchScope.CurrentSite:
            {
                if (string.IsNullOrEmpty(context.CurrentSiteId))
                    return (Array.Empty<(string, string?)>(), EmptyLibraryMap);
                var libraries = _siteRepository.GetLibraries(context.CurrentSiteId);
                return BuildFromLibraries(libraries);
            }
            case SearchScope.SelectedSites:
            {
                // A drive reachable through more than one selected site is kept once, as its first
                // occurrence. BuildFromLibraries calls ToDictionary on DriveId and would throw on
                // a repeated key.
                var libraries = criteria.SelectedSiteIds
                    .SelectMany(siteId => _siteRepository.GetLibraries(siteId))
                    .GroupBy(library => library.DriveId)
                    .Select(group => group.First())
                    .ToList();

                // An empty library selection means every library of the selected sites. A
                // non-empty one narrows by drive id, and ids that belong to none of the selected
                // sites are ignored.
                if (criteria.SelectedLibraryIds.Count > 0)
                {
                    var allowedDriveIds = criteria.SelectedLibraryIds.ToHashSet();
                    libraries = libraries
                        .Where(library => allowedDriveIds.Contains(library.DriveId))
                        .ToList();
                }

                return BuildFromLibraries(libraries);
            }
            case SearchScope.AllSites:
            {
                // Every persisted library, with no enumeration-state filter.
                // A drive that hasn't been enumerated yet simply returns no items.
                var libraries = _siteRepository.GetLibraries();
                return BuildFromLibraries(libraries);
            }
            default:
                return (Array.Empty<(string, string?)>(), EmptyLibraryMap);
        }
    }

    private static (IReadOnlyList<(string driveId, string? scopePath)> targets,
                    IReadOnlyDictionary<string, LibraryRef> libraryByDrive)
        BuildFromLibraries(IReadOnlyList<LibraryRef> libraries)
    {
        // Whole-library targets carry a null scope path, so each query covers the full drive
        // rather than a folder.
        var targets = libraries.Select(l => (driveId: l.DriveId, scopePath: (string?)null)).ToList();
        // ToDictionary throws on a duplicate DriveId. The current-site and all-sites paths pass
        // repository lists straight through, so they rely on drive ids being unique there.
        IReadOnlyDictionary<string, LibraryRef> map = libraries.ToDictionary(l => l.DriveId);
        return (targets, map);
    }

    private IReadOnlyDictionary<string, LibraryRef> BuildLibraryMapForSingleDrive(string driveId)
    {
        var library = _siteRepository.GetLibrary(driveId);
        // An unknown library still yields a target. Rows then project with null library id and
        // name, and the location falls back to the site name and path.
        if (library is null)
            return EmptyLibraryMap;
        IReadOnlyDictionary<string, LibraryRef> map = new Dictionary<string, LibraryRef>
        {
            [driveId] = library,
        };
        return map;
    }

    private ValueTask<SearchResultSet> SearchStorageAsync(
        SearchCriteria criteria,
        SearchContext context,
        CancellationToken cancellationToken,
        IProgress<SearchProgress>? progress = null)
    {
        // Storage surface: large/stale constraints are folded in here so the
        // file-search pipeline sees a single, fully-resolved criteria instance.
        var resolved = criteria;

        if (criteria.LargeFilesOnly)
        {
            var threshold = _settingsService.Get<long>(
                "largeFileThresholdBytes",
                DefaultLargeFileThresholdBytes);
            // The configured threshold only raises an existing minimum, never lowers it. For
            // example, a user minimum of 2 GiB stays at 2 GiB, while 100 MB is raised to the 1 GiB
            // default. Folders are excluded because they have no meaningful size.
            resolved = resolved with
            {
                MinSizeBytes = Math.Max(resolved.MinSizeBytes ?? 0, threshold),
                IncludeFolders = false,
            };
        }

        if (criteria.StaleFilesOnly)
        {
            var days = _settingsService.GetInt(
                "staleThresholdDays",
                DefaultStaleThresholdDays);
            // With the default of 730 days, a search run on 1 March covers items last modified
            // before roughly 1 March two years earlier.
            var cutoff = DateTimeOffset.UtcNow - TimeSpan.FromDays(days);
            // An existing ModifiedBefore is kept only if it is earlier than the cutoff, so the
            // stricter of the two bounds always wins.
            resolved = resolved with
            {
                ModifiedBefore = resolved.ModifiedBefore is { } existing && existing < cutoff
                    ? existing
                    : cutoff,
            };
        }

        // Large and stale can both apply at once, since each step builds on the already-resolved
        // criteria.
        return SearchFilesAsync(resolved, context, cancellationToken, progress);
    }

    private async ValueTask<SearchResultSet> SearchRecycleBinAsync(
        SearchCriteria criteria,
        SearchContext context,
        CancellationToken cancellationToken,
        IProgress<SearchProgress>? progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // UTC, zero-offset — the projection below produces
        // DateTimeOffset.ToUniversalTime() output, and mixing the local
        // offset here would let the StartedAt/CompletedAt subtraction
        // diverge from the row timestamps.
        var startedAt = DateTimeOffset.UtcNow;

        var siteIds = ResolveRecycleBinSiteIds(criteria, context);
        if (siteIds.Count == 0)
        {
            return new SearchResultSet
            {
                SearchId = Guid.NewGuid(),
                Criteria = criteria,
                Items = Array.Empty<SearchResultItem>(),
                TotalCount = 0,
                IsPartial = false,
                PartialReason = null,
                StartedAt = startedAt,
                CompletedAt = DateTimeOffset.UtcNow,
            };
        }

        var completedCount = 0;
        using var throttle = new SemaphoreSlim(Math.Min(MaxConcurrentSiteQueries, siteIds.Count));
        var perSiteResults = await Task.WhenAll(
                siteIds.Select(siteId => RunPerSiteRecycleBinQueryAsync(
                    siteId,
                    criteria,
                    throttle,
                    cancellationToken,
                    onCompleted: progress is null
                        ? null
                        : () =>
                        {
                            var done = Interlocked.Increment(ref completedCount);
                            progress.Report(new SearchProgress(done, siteIds.Count));
                        })))
            .ConfigureAwait(false);

        var allItems = new List<SearchResultItem>();
        var failures = new List<string>();
        foreach (var (siteId, items, failure) in perSiteResults)
        {
            if (failure is not null)
            {
                failures.Add($"{siteId}: {failure}");
                continue;
            }
            // The site name is looked up once per successful site rather than per row. A missing
            // meta record leaves SiteName null on every row from that site.
            var meta = _siteRepository.GetSiteMeta(siteId);
            var siteName = meta?.siteName;
            allItems.AddRange(FlattenRecycleBinItems(items)
                .Select(item => ProjectRecycleBinItem(item, siteName)));
        }

        return new SearchResultSet
        {
            SearchId = Guid.NewGuid(),
            Criteria = criteria,
            Items = allItems,
            TotalCount = allItems.Count,
            IsPartial = failures.Count > 0,
            PartialReason = failures.Count > 0 ? string.Join("; ", failures) : null,
            StartedAt = startedAt,
            CompletedAt = DateTimeOffset.UtcNow,
        };
    }

    private IReadOnlyList<string> ResolveRecycleBinSiteIds(
        SearchCriteria criteria, SearchContext context)
    {
        switch (criteria.Scope)
        {
            // Recycle Bin's API (SharePoint `recycleBin.items`) is intrinsically
            // site-scoped, so the I001 “library vs site” distinction collapses
            // here: folder and library scopes are treated as the current site.
            case SearchScope.ThisFolder:
            case SearchScope.CurrentLibrary:
            case SearchScope.CurrentSite:
                return string.IsNullOrEmpty(context.CurrentSiteId)
                    ? Array.Empty<string>()
                    : new[] { context.CurrentSiteId! };

            case SearchScope.SelectedSites:
                // Blank and repeated ids are dropped, so no site is queried twice. The progress
                // total and ResolveTargetCount match the distinct count.
                return criteria.SelectedSiteIds
                    .Where(siteId => !string.IsNullOrEmpty(siteId))
                    .Distinct()
                    .ToList();

            case SearchScope.AllSites:
                return _siteRepository.GetAllSiteIds();

            default:
                return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Fail-open per site, mirroring the per-drive query. Cancellation is rethrown so the whole
    /// search stops, while any other exception becomes an empty list plus the exception message.
    /// The caller then reports that message in PartialReason as "siteId: message".
    /// </summary>
    private async Task<(string siteId, List<RecycleBinItem> items, string? failure)> RunPerSiteRecycleBinQueryAsync(
        string siteId,
        SearchCriteria criteria,
        SemaphoreSlim throttle,
        CancellationToken cancellationToken,
        Action? onCompleted = null)
    {
        // If cancellation fires while this call is waiting here, WaitAsync throws before the try
        // block is entered. In that case the finally never runs, so nothing is released that was
        // never taken and onCompleted does not fire.
        await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var queryText = criteria.QueryText;
            var items = await Task.Run(
                    () => _recycleBinItemsRepository.GetItemsForSite(siteId, queryText),
                    cancellationToken)
                .ConfigureAwait(false);
            return (siteId, items, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (siteId, new List<RecycleBinItem>(), ex.Message);
        }
        finally
        {
            // Release runs before onCompleted, so a waiting site query can start without waiting
            // on progress reporting. Both run on success, failure and cancellation alike, once the
            // semaphore has been acquired.
            throttle.Release();
            onCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Walk the recycle-bin tree depth-first so children surface as their own
    /// rows alongside their ancestor folders. The repository already applies a
    /// query predicate against <see cref="RecycleBinItem.Name"/>; this method
    /// only handles tree-flattening.
    /// </summary>
    private static IEnumerable<RecycleBinItem> FlattenRecycleBinItems(
        IEnumerable<RecycleBinItem> items)
    {
        foreach (var item in items)
        {
            yield return item;
            // Each child is yielded after its parent, depth-first. A three-level tree therefore
            // produces folder, subfolder, file in that order, each as its own row.
            if (item.Children is { Count: > 0 })
            {
                foreach (var child in FlattenRecycleBinItems(item.Children))
                {
                    yield return child;
                }
            }
        }
    }

    private static SearchResultItem ProjectRecycleBinItem(RecycleBinItem item, string? siteName)
    {
        return new SearchResultItem
        {
            Id = item.Id,
            Name = item.Name,
            Location = item.OriginalLocation,
            SiteId = item.SiteId,
            SiteName = siteName,
            LibraryId = null,
            LibraryName = null,
            DriveId = null,
            DriveItemId = null,
            WebUrl = string.IsNullOrEmpty(item.WebUrl) ? null : item.WebUrl,
            ParentPath = item.DirName,
            Extension = DeriveExtension(item.Name),
            SizeBytes = item.Size,
            ModifiedAt = ToUtcOffset(item.DeletedDateTime),
            // Falls back to the deleter's id when no display name is recorded.
            ModifiedBy = item.DeletedByName ?? item.DeletedBy,
            CreatedAt = null,
            CreatedBy = null,
            IsFolder = item.IsFolder,
            IsDeleted = true,
            IsDuplicateCandidate = false,
            DuplicateCandidateGroupId = null,
        };
    }

    /// <summary>
    /// Contract: <i>Fail open per drive — if one drive query fails, show results
    /// from others and mark the result set as partial.</i> Each call is
    /// throttled by <paramref name="throttle"/>; the failure branch is what
    /// makes one failing library non-fatal for the rest of the
    /// search. <paramref name="onCompleted"/> fires in <c>finally</c> so
    /// SearchProgress reaches every driveId regardless of success/failure.
    /// </summary>
    private async Task<(string driveId, IReadOnlyList<DriveItemInfo> items, string? failure)>
        RunPerDriveQueryAsync(
            string driveId,
            string? scopePath,
            SearchCriteria criteria,
            SemaphoreSlim throttle,
            CancellationToken cancellationToken,
            Action? onCompleted = null)
    {
        // Same ordering rule as the recycle-bin path. A call cancelled while waiting never reaches
        // the finally, so the semaphore count stays balanced.
        await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var items = await Task.Run(
                    () => _driveIndexRepository.QuerySearch(driveId, criteria, scopePath, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
            return (driveId, items, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (driveId, Array.Empty<DriveItemInfo>(), ex.Message);
        }
        finally
        {
            throttle.Release();
            onCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Lookups that miss leave library null and siteMeta as a default tuple, so site and library
    /// fields come out null rather than throwing.
    /// </summary>
    private static SearchResultItem ProjectItem(
        DriveItemInfo item,
        IReadOnlyDictionary<string, LibraryRef> libraryByDrive,
        IReadOnlyDictionary<string, (string siteId, string? siteName)> siteByDrive)
    {
        libraryByDrive.TryGetValue(item.DriveId, out var library);
        siteByDrive.TryGetValue(item.DriveId, out var siteMeta);
        return new SearchResultItem
        {
            Id = item.Id,
            Name = item.Name,
            Location = BuildLocation(siteMeta.siteName, library?.LibraryName, item.ParentPath),
            SiteId = siteMeta.siteId,
            SiteName = siteMeta.siteName,
            LibraryId = library?.ListId,
            LibraryName = library?.LibraryName,
            DriveId = item.DriveId,
            DriveItemId = item.Id,
            WebUrl = string.IsNullOrEmpty(item.WebUrl) ? null : item.WebUrl,
            ParentPath = item.ParentPath,
            Extension = DeriveExtension(item.Name),
            // Folders report 0 from the repository (already lossy because
            // Graph omits the `size` facet on folders). Surface SizeBytes
            // as null for folders so the UI can blank the cell rather
            // than render a misleading "0".
            SizeBytes = item.IsFolder ? null : item.Size,
            ModifiedAt = ToUtcOffset(item.LastModified),
            ModifiedBy = string.IsNullOrEmpty(item.LastModifiedBy) ? null : item.LastModifiedBy,
            CreatedAt = ToUtcOffset(item.CreatedDateTime),
            CreatedBy = string.IsNullOrEmpty(item.CreatedBy) ? null : item.CreatedBy,
            IsFolder = item.IsFolder,
            IsDeleted = false,
            IsDuplicateCandidate = false,
            DuplicateCandidateGroupId = null,
        };
    }

    /// <summary>
    /// "Site / Library / parent path" — each segment is added only when
    /// non-empty; falls back to "/" for an item directly at the drive
    /// root with no parent.
    /// </summary>
    private static string BuildLocation(string? siteName, string? libraryName, string? parentPath)
    {
        var segments = new List<string>(3);
        if (!string.IsNullOrEmpty(siteName)) segments.Add(siteName);
        if (!string.IsNullOrEmpty(libraryName)) segments.Add(libraryName);
        if (!string.IsNullOrEmpty(parentPath)) segments.Add(parentPath);
        // For example, ("Sales", "Documents", "2024/Q1") gives "Sales / Documents / 2024/Q1".
        // ("Sales", null, "") gives "Sales", and all three empty gives "/".
        return segments.Count > 0 ? string.Join(" / ", segments) : "/";
    }

    /// <summary>
    /// Extension is the trailing <c>.suffix</c>, lowercased, no leading dot.
    /// Hidden files like <c>.gitignore</c> resolve to <c>gitignore</c>
    /// (the only dot is the leading one) rather than the misleading
    /// <c>""</c>. Files with no dot anywhere map to <c>null</c>.
    /// </summary>
    private static string? DeriveExtension(string name)
    {
        // "Archive.TAR.GZ" gives "gz", "File." gives null, and "README" gives null.
        var lastDot = name.LastIndexOf('.');
        // Reject both no-dot (-1) and trailing-dot (lastDot at end) cases —
        // "File." has no extension and shouldn't surface as "" (which any
        // extension-picker would render as an orphan empty item).
        if (lastDot < 0 || lastDot == name.Length - 1) return null;
        return name[(lastDot + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// Surface contract makes UTC explicit (`2026-05-19T22:46:47Z`); UTC values
    /// pass through, local values are converted, and the storage-side
    /// <see cref="DateTimeKind.Unspecified"/> flag is treated as UTC here
    /// rather than at every call site.
    /// </summary>
    private static DateTimeOffset? ToUtcOffset(DateTime? value)
    {
        if (value is null) return null;
        // A DateTime with Unspecified kind is relabelled as UTC without shifting it, while a Local
        // one is converted. The resulting offset is always zero.
        var utc = value.Value.Kind switch
        {
            DateTimeKind.Utc => value.Value,
            DateTimeKind.Local => value.Value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc),
        };
        return new DateTimeOffset(utc);
    }

    public ValueTask<IReadOnlyList<SearchSuggestion>> GetSuggestionsAsync(
        SearchSuggestionContext context,
        CancellationToken cancellationToken)
        => throw new NotImplementedException(NotImplementedMessage);

    public ValueTask<IReadOnlyList<RecentSearch>> GetRecentSearchesAsync(
        SearchSurface surface,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_recentSearchesLock)
        {
            var allRecentSearches = LoadRecentSearches();
            // The stored list is returned as saved, already newest-first and capped when it was
            // written.
            return ValueTask.FromResult<IReadOnlyList<RecentSearch>>(
                allRecentSearches.TryGetValue(surface, out var recentSearches)
                    ? recentSearches
                    : new List<RecentSearch>());
        }
    }

    public ValueTask SaveRecentSearchAsync(
        SearchCriteria criteria,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Loading, editing and writing happen under one lock, so two concurrent saves in this
        // instance cannot drop each other's entry.
        lock (_recentSearchesLock)
        {
            var allRecentSearches = LoadRecentSearches();
            if (!allRecentSearches.TryGetValue(criteria.Surface, out var surfaceRecentSearches))
                surfaceRecentSearches = new List<RecentSearch>();

            // A search with only filters and no text gets a fixed label, so the list never shows a
            // blank entry.
            var label = string.IsNullOrWhiteSpace(criteria.QueryText) ? "Filtered search" : criteria.QueryText;
            var recentSearch = new RecentSearch
            {
                Label = label,
                Criteria = criteria,
                LastUsedAt = DateTimeOffset.UtcNow,
            };

            // The signature is the full serialized criteria, so an entry counts as a repeat only
            // when every field matches. A matching entry is moved to the front instead of being
            // added again.
            var criteriaSignature = CriteriaSignature(criteria);
            var updated = surfaceRecentSearches
                .Where(entry => CriteriaSignature(entry.Criteria) != criteriaSignature)
                .ToList();
            updated.Insert(0, recentSearch);

            // The list is capped at ten newest-first entries per surface, and other surfaces'
            // lists are written back unchanged.
            allRecentSearches[criteria.Surface] = updated.Take(MaxEntriesPerSurface).ToList();
            _settingsService.Set("recentSearches", JsonSerializer.Serialize(allRecentSearches, SerializerOptions));
        }

        return ValueTask.CompletedTask;
    }

    private static string CriteriaSignature(SearchCriteria criteria) =>
        JsonSerializer.Serialize(criteria, SerializerOptions);

    private Dictionary<SearchSurface, List<RecentSearch>> LoadRecentSearches()
    {
        var rawValue = _settingsService.Get("recentSearches");
        if (string.IsNullOrWhiteSpace(rawValue))
            return new Dictionary<SearchSurface, List<RecentSearch>>();

        // A stored JSON null deserializes to null and is treated like an empty store. Malformed
        // JSON throws out of both the read and the save.
        return JsonSerializer.Deserialize<Dictionary<SearchSurface, List<RecentSearch>>>(rawValue, SerializerOptions)
            ?? new Dictionary<SearchSurface, List<RecentSearch>>();
    }
}
