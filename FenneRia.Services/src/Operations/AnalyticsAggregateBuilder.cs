/*
 * Flattens one drive scan's results into AnalyticsAggregateRow records, one per metric, grouping
 * kind and group key, all stamped with the drive id, scan job id and scan time the caller
 * supplies. Build combines the library totals with each optional breakdown builder, while
 * BuildExposureAggregates is called on its own and is not part of Build. Every builder goes
 * through NewRow, so a row's shape is set in one place. Each breakdown builder emits a count row
 * and then a size row per group, and skips groups whose key is blank.
 */
using FenneRia.Common.Models.Analytics;
using FenneRia.Common.Models.Protect;
using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Maps a <see cref="DriveAnalysisResult"/> to a list of <see cref="AnalyticsAggregateRow"/>
/// for persistence. All rows share the same scan timestamp (passed explicitly); library totals
/// use GroupType=Library, breakdowns use their own group type.
/// </summary>
public static class AnalyticsAggregateBuilder
{
    /// <summary>
    /// Comprehensive build: library totals plus whichever group-by breakdowns are supplied
    /// (owner, extension, folder, age bucket, owner × extension).
    /// </summary>
    public static List<AnalyticsAggregateRow> Build(
        string driveId,
        string scanJobId,
        DateTime scannedAtUtc,
        DriveAnalysisResult result,
        IReadOnlyList<OwnerBreakdown>? byOwner = null,
        IReadOnlyList<ExtensionBreakdown>? byExtension = null,
        IReadOnlyList<LargestFolder>? byFolder = null,
        IReadOnlyList<OwnerExtensionBreakdown>? byOwnerExtension = null)
    {
        // Library rows always come first, then breakdowns in a fixed order: owner, extension,
        // folder, age bucket, owner × extension.
        var rows = new List<AnalyticsAggregateRow>();

        rows.AddRange(BuildLibraryAggregates(driveId, scanJobId, scannedAtUtc, result));

        // A null breakdown is skipped, and an empty list adds no rows either.
        if (byOwner is not null)
            rows.AddRange(BuildPersonAggregates(driveId, scanJobId, scannedAtUtc, byOwner));
        if (byExtension is not null)
            rows.AddRange(BuildFileTypeAggregates(driveId, scanJobId, scannedAtUtc, byExtension));
        if (byFolder is not null)
            rows.AddRange(BuildParentFolderAggregates(driveId, scanJobId, scannedAtUtc, byFolder));
        // Age buckets are read from the scan result rather than from a parameter, and are used
        // only when the list is non-null and holds at least one bucket.
        if (result.StaleContent?.AgeBuckets is { Count: > 0 } buckets)
            rows.AddRange(BuildAgeBucketAggregates(driveId, scanJobId, scannedAtUtc, buckets));
        if (byOwnerExtension is not null)
            rows.AddRange(BuildPersonFileTypeAggregates(driveId, scanJobId, scannedAtUtc, byOwnerExtension));

        return rows;
    }

    /// <summary>Library-level totals only (no group-by breakdowns).</summary>
    public static List<AnalyticsAggregateRow> BuildLibraryAggregates(
        string driveId,
        string scanJobId,
        DateTime scannedAtUtc,
        DriveAnalysisResult result)
    {
        // Every row here uses GroupType Library with the drive id as its group key, so the library
        // rows for one scan differ only by metric.
        var rows = new List<AnalyticsAggregateRow>();

        void Add(AnalyticsMetric metric, AnalyticsAggregateType aggType, double value) =>
            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc, metric, AnalyticsGroupType.Library, driveId, aggType, value));

        // Volume and storage
        Add(AnalyticsMetric.FileCount,     AnalyticsAggregateType.Count, result.FileCount);
        Add(AnalyticsMetric.StorageUsed,   AnalyticsAggregateType.Bytes, result.TotalSize);

        // Duplicates
        var keptInGroups = result.DuplicateGroups.Sum(g => g.Files.Count);
        Add(AnalyticsMetric.DuplicateGroupCount, AnalyticsAggregateType.Count, result.DuplicateGroups.Count);
        // Counts every file across all duplicate groups: groups of 3 and 2 files give 5 here,
        // while the group count above gives 2.
        Add(AnalyticsMetric.DuplicateFileCount,  AnalyticsAggregateType.Count, keptInGroups);
        Add(AnalyticsMetric.WastedStorage,       AnalyticsAggregateType.Bytes, result.TotalDuplicateBytes);

        // Stale content
        Add(AnalyticsMetric.StaleFileCount, AnalyticsAggregateType.Count, result.StaleContent?.StaleFileCount ?? 0);
        // A null StaleContent records zeros instead of dropping the rows, so both stale metrics
        // are always written.
        Add(AnalyticsMetric.StaleSize,      AnalyticsAggregateType.Bytes, result.StaleContent?.StaleFileSize  ?? 0L);

        // Recycle bin
        Add(AnalyticsMetric.RecycleBinItemCount, AnalyticsAggregateType.Count, result.RecycleBinCount);
        Add(AnalyticsMetric.RecycleBinSize,      AnalyticsAggregateType.Bytes, result.RecycleBinBytes);

        // Naming hygiene
        Add(AnalyticsMetric.NamingIssueCount, AnalyticsAggregateType.Count, result.NamingIssues?.TotalIssueCount ?? 0);

        // Metadata quality
        var missingMetaCount = 0;
        // AverageFillRate is treated as a percentage, so 200 files at 75 give 200 × 0.25 = 50
        // missing. Math.Round rounds halves to even, so 2.5 becomes 2. A null quality or zero
        // files leaves 0.
        if (result.MetadataQuality is { TotalFiles: > 0 } mq)
            missingMetaCount = (int)Math.Round(mq.TotalFiles * (1.0 - mq.AverageFillRate / 100.0));
        Add(AnalyticsMetric.MissingMetadataCount, AnalyticsAggregateType.Count, missingMetaCount);

        // Empty folders
        Add(AnalyticsMetric.EmptyFolderCount, AnalyticsAggregateType.Count, result.EmptyFolders.Count);

        // Readiness composite + sub-scores (skipped when no readiness score is present)
        if (result.ReadinessScore is { } readiness)
        {
            Add(AnalyticsMetric.ReadinessIndex,  AnalyticsAggregateType.Score, readiness.Composite);
            Add(AnalyticsMetric.ReadinessDup,    AnalyticsAggregateType.Score, readiness.DuplicateScore);
            Add(AnalyticsMetric.ReadinessMeta,   AnalyticsAggregateType.Score, readiness.MetadataScore);
            Add(AnalyticsMetric.ReadinessFresh,  AnalyticsAggregateType.Score, readiness.FreshnessScore);
            Add(AnalyticsMetric.ReadinessNaming, AnalyticsAggregateType.Score, readiness.NamingScore);
            Add(AnalyticsMetric.ReadinessNoise,  AnalyticsAggregateType.Score, readiness.NoiseScore);
        }

        return rows;
    }

    /// <summary>
    /// PROTECT exposure aggregates derived directly from the already-computed findings list plus
    /// the stale-share count.
    /// </summary>
    public static List<AnalyticsAggregateRow> BuildExposureAggregates(
        string driveId,
        string scanJobId,
        DateTime scannedAtUtc,
        IReadOnlyList<ExposureFinding> findings,
        long staleShareCount)
    {
        // Exposure rows also use GroupType Library keyed by the drive id, but Build never calls
        // this method, so callers add these rows separately.
        var rows = new List<AnalyticsAggregateRow>();

        void Add(AnalyticsMetric metric, AnalyticsAggregateType aggType, double value) =>
            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc, metric, AnalyticsGroupType.Library, driveId, aggType, value));

        // Counts distinct non-empty item ids, so several findings on one item count once: ids A,
        // A, B and an empty one give 2.
        var exposedItems = findings
            .Select(f => f.ItemId)
            .Where(i => !string.IsNullOrEmpty(i))
            .Distinct()
            .Count();

        Add(AnalyticsMetric.ProtectExposedItemCount, AnalyticsAggregateType.Count, exposedItems);
        // Rule ids match only by exact, case-sensitive equality; findings with other rule ids
        // count toward neither link metric but still count toward the average score.
        Add(AnalyticsMetric.ProtectAnyoneFindingCount, AnalyticsAggregateType.Count,
            findings.Count(f => f.RuleId == "PROTECT-LINK-ANYONE"));
        Add(AnalyticsMetric.ProtectOrgFindingCount, AnalyticsAggregateType.Count,
            findings.Count(f => f.RuleId == "PROTECT-LINK-ORG"));
        // Average throws on an empty sequence, so zero findings record 0.0 instead.
        Add(AnalyticsMetric.ProtectAvgExposureScore, AnalyticsAggregateType.Score,
            findings.Count > 0 ? findings.Average(f => f.Score) : 0.0);
        // The stale-share count comes from the caller and is not derived from the findings.
        Add(AnalyticsMetric.ProtectStaleShareCount, AnalyticsAggregateType.Count, staleShareCount);

        return rows;
    }

    /// <summary>
    /// Who Owns What Here — one FileCount + one StorageUsed row per owner; blank owners are skipped.
    /// </summary>
    public static List<AnalyticsAggregateRow> BuildPersonAggregates(
        string driveId,
        string scanJobId,
        DateTime scannedAtUtc,
        IReadOnlyList<OwnerBreakdown> byOwner)
    {
        var rows = new List<AnalyticsAggregateRow>(byOwner.Count * 2);

        foreach (var owner in byOwner)
        {
            // Null, empty or whitespace-only owners are skipped; any other owner string is stored
            // verbatim as the group key.
            if (string.IsNullOrWhiteSpace(owner.Owner)) continue;

            // Each kept owner yields a Count row and then a Bytes row under the same key, reusing
            // the library FileCount and StorageUsed metrics and told apart only by GroupType
            // Person.
            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.FileCount, AnalyticsGroupType.Person, owner.Owner,
                AnalyticsAggregateType.Count, owner.FileCount));

            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.StorageUsed, AnalyticsGroupType.Person, owner.Owner,
                AnalyticsAggregateType.Bytes, owner.TotalSize));
        }

        return rows;
    }

    /// <summary>File Mix — one FileCount + one StorageUsed row per extension.</summary>
    public static List<AnalyticsAggregateRow> BuildFileTypeAggregates(
        string driveId,
        string scanJobId,
        DateTime scannedAtUtc,
        IReadOnlyList<ExtensionBreakdown> byExtension)
    {
        var rows = new List<AnalyticsAggregateRow>(byExtension.Count * 2);

        foreach (var ext in byExtension)
        {
            // Extensions are used exactly as given, with no case or dot normalization here, so
            // different spellings become separate groups.
            if (string.IsNullOrWhiteSpace(ext.Extension)) continue;

            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.FileCount, AnalyticsGroupType.FileType, ext.Extension,
                AnalyticsAggregateType.Count, ext.Count));

            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.StorageUsed, AnalyticsGroupType.FileType, ext.Extension,
                AnalyticsAggregateType.Bytes, ext.TotalSize));
        }

        return rows;
    }

    /// <summary>
    /// Storage by Folder — keyed by Path (or the Name as a fallback).
    /// </summary>
    public static List<AnalyticsAggregateRow> BuildParentFolderAggregates(
        string driveId,
        string scanJobId,
        DateTime scannedAtUtc,
        IReadOnlyList<LargestFolder> byFolder)
    {
        var rows = new List<AnalyticsAggregateRow>(byFolder.Count * 2);

        foreach (var folder in byFolder)
        {
            // Path is the key unless it is null or empty, in which case Name is used; a folder
            // whose chosen key is blank is skipped.
            var key = string.IsNullOrEmpty(folder.Path) ? folder.Name : folder.Path;
            if (string.IsNullOrWhiteSpace(key)) continue;

            // Folder rows reuse FileCount and StorageUsed and are told apart by GroupType
            // ParentFolder.
            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.FileCount, AnalyticsGroupType.ParentFolder, key,
                AnalyticsAggregateType.Count, folder.FileCount));

            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.StorageUsed, AnalyticsGroupType.ParentFolder, key,
                AnalyticsAggregateType.Bytes, folder.TotalSize));
        }

        return rows;
    }

    /// <summary>
    /// Age buckets — one StaleFileCount + one StaleSize row per bucket label, grouped by
    /// <see cref="AnalyticsGroupType.AgeBucket"/>.
    /// </summary>
    public static List<AnalyticsAggregateRow> BuildAgeBucketAggregates(
        string driveId,
        string scanJobId,
        DateTime scannedAtUtc,
        IReadOnlyList<AgeBucket> ageBuckets)
    {
        var rows = new List<AnalyticsAggregateRow>(ageBuckets.Count * 2);

        foreach (var bucket in ageBuckets)
        {
            // Buckets with a blank label are skipped.
            if (string.IsNullOrWhiteSpace(bucket.Label)) continue;

            // Buckets reuse the stale metrics rather than FileCount and StorageUsed, so their
            // values sit beside the library stale totals and are separated by GroupType AgeBucket.
            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.StaleFileCount, AnalyticsGroupType.AgeBucket, bucket.Label,
                AnalyticsAggregateType.Count, bucket.FileCount));

            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.StaleSize, AnalyticsGroupType.AgeBucket, bucket.Label,
                AnalyticsAggregateType.Bytes, bucket.TotalSize));
        }

        return rows;
    }

    /// <summary>
    /// Person × File Type — one FileCount + one StorageUsed row per (owner, extension)
    /// pair, keyed "owner|extension".
    /// </summary>
    public static List<AnalyticsAggregateRow> BuildPersonFileTypeAggregates(
        string driveId,
        string scanJobId,
        DateTime scannedAtUtc,
        IReadOnlyList<OwnerExtensionBreakdown> byOwnerExtension)
    {
        var rows = new List<AnalyticsAggregateRow>(byOwnerExtension.Count * 2);

        foreach (var pair in byOwnerExtension)
        {
            // Both parts must be non-blank; a pair missing either one produces no rows.
            if (string.IsNullOrWhiteSpace(pair.Owner) || string.IsNullOrWhiteSpace(pair.Extension))
                continue;

            // Example: owner ops and extension .pdf give the key ops|.pdf.
            var groupRef = pair.Owner + "|" + pair.Extension;

            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.FileCount, AnalyticsGroupType.PersonFileType, groupRef,
                AnalyticsAggregateType.Count, pair.Count));

            rows.Add(NewRow(driveId, scanJobId, scannedAtUtc,
                AnalyticsMetric.StorageUsed, AnalyticsGroupType.PersonFileType, groupRef,
                AnalyticsAggregateType.Bytes, pair.TotalSize));
        }

        return rows;
    }

    /// <summary>
    /// Every builder creates its rows here. Values arrive as double, so int and long counts and
    /// byte totals are widened, and DeltaFromPriorValue is left null on every row built here.
    /// </summary>
    private static AnalyticsAggregateRow NewRow(
        string driveId, string scanJobId, DateTime scannedAtUtc,
        AnalyticsMetric metric, AnalyticsGroupType groupType, string groupRef,
        AnalyticsAggregateType aggType, double value)
    {
        return new AnalyticsAggregateRow
        {
            ScannedAtUtc = scannedAtUtc,
            DriveId = driveId,
            ScanJobId = scanJobId,
            Metric = metric,
            GroupType = groupType,
            GroupByReferenceId = groupRef,
            AggregateType = aggType,
            AggregateValue = value,
            DeltaFromPriorValue = null,
        };
    }
}
