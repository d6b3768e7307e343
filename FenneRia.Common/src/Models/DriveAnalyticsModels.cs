/*
 * Holds the data shapes for per-drive analytics: a composed analysis result, SQL and aggregate
 * rows, report cells, and readiness score inputs and outputs. DriveAnalysisResult nests the stale,
 * naming, metadata and readiness sub-results alongside duplicate groups and empty folders.
 * ReadinessFacts flattens similar figures into five sections that line up by name with the five
 * dimension scores of ReadinessScoreRecord. Only two members compute anything: DriveAnalyticsRow
 * compares two timestamp strings to derive a sync state and drift flag, and MetadataHeatmapCell
 * turns its counts into a percentage.
 */
namespace FenneRia.Models;

public class DriveAnalysisResult
{
    public long TotalSize { get; set; }
    public int FileCount { get; set; }
    public int FolderCount { get; set; }
    public long TotalDuplicateBytes { get; set; }
    /// <summary>
    /// The nested sub-result properties have no initializer and stay null until assigned, while the
    /// two lists start empty, so readers must null-check StaleContent, NamingIssues,
    /// MetadataQuality and ReadinessScore but can enumerate the lists directly.
    /// </summary>
    public StaleContentResult StaleContent { get; set; }
    public NamingIssuesResult NamingIssues { get; set; }
    public MetadataQualityResult MetadataQuality { get; set; }
    public ReadinessScoreRecord ReadinessScore { get; set; }
    public List<DuplicateGroup> DuplicateGroups { get; set; } = new();
    public List<EmptyFolderInfo> EmptyFolders { get; set; } = new();
    public long RecycleBinBytes { get; set; }
    public int RecycleBinCount { get; set; }
}

/// <summary>
/// Row returned by the by-drive analytics SQL query. <c>SELECT</c> column names
/// map onto the matching C# properties.
/// </summary>
public class DriveAnalyticsRow
{
    public string DriveId { get; set; } = "";
    /// <summary>
    /// Counts are long here while DriveAnalysisResult uses int for its file and folder counts, so
    /// copying values into that class needs a narrowing conversion.
    /// </summary>
    public long FileCount { get; set; }
    public long FileSizeSum { get; set; }
    public long FolderCount { get; set; }
    public long FileStaleCount30d { get; set; }
    public long FileStaleCount1y { get; set; }
    public long FileStaleCount2y { get; set; }
    public long FileStaleSizeSum2y { get; set; }
    public long FileDuplicateGroupCount { get; set; }
    public long FileDuplicateFileCount { get; set; }
    public long FileDuplicateReclaimableBytes { get; set; }
    public long FileMetadataCustomFieldCount { get; set; }
    public long FileMetadataFilledCount { get; set; }
    public long FileMetadataMissingCount { get; set; }
    public long FileNameViolationCount { get; set; }
    /// <summary>
    /// Stored as text and parsed only inside GetIndexSyncState; there a value with no offset is
    /// read as UTC, and a null, blank or unparseable value makes the sync state Unknown.
    /// </summary>
    public string FileLastActivityDate { get; set; }
    public string FileNewestCreatedDate { get; set; }
    public string FileOldestModifiedDate { get; set; }
    public long FolderEmptyCount { get; set; }
    public long QuotaUsedBytes { get; set; }
    public long QuotaDeletedBytes { get; set; }
    /// <summary>Drive capacity and free space as Graph reports them (M0049 columns).</summary>
    public long QuotaTotalBytes { get; set; }
    public long QuotaRemainingBytes { get; set; }
    public long ItemCount { get; set; }
    public string LibraryCreatedDate { get; set; }
    public ScanDepth? LastScanDepth { get; set; }
    /// <summary>
    /// This is the other input to GetIndexSyncState, parsed with the same invariant-culture,
    /// assume-UTC rules as FileLastActivityDate.
    /// </summary>
    public string DriveLastModifiedDateTime { get; set; }
    /// <summary>
    /// ComputedAt and JobId default to empty strings rather than null, unlike the other string
    /// columns, so a row built without them still holds non-null text.
    /// </summary>
    public string ComputedAt { get; set; } = "";
    public string JobId { get; set; } = "";

    /// <summary>Computed index sync state derived from drive vs file timestamps.</summary>
    public IndexSyncState IndexSyncState => GetIndexSyncState(DriveLastModifiedDateTime, FileLastActivityDate);

    /// <summary>True when the drive was modified after the latest indexed file.</summary>
    public bool HasIndexDrift => IndexSyncState == IndexSyncState.Behind;

    /// <summary>
    /// Derives the index sync state by comparing drive lastModifiedDateTime against
    /// the most recent file lastModifiedDateTime in the index.
    /// </summary>
    public static IndexSyncState GetIndexSyncState(string driveLastModifiedDateTime, string fileLastActivityDate)
    {
        // Either timestamp being null, empty or whitespace short-circuits to Unknown before any
        // parsing is tried.
        if (string.IsNullOrWhiteSpace(driveLastModifiedDateTime) ||
            string.IsNullOrWhiteSpace(fileLastActivityDate))
            return IndexSyncState.Unknown;

        // Both strings are parsed with the invariant culture. AssumeUniversal treats a value with
        // no offset as UTC, and AdjustToUniversal moves any stated offset to UTC, so the two
        // instants compare on one clock. A failure in either parse also yields Unknown.
        if (!DateTimeOffset.TryParse(driveLastModifiedDateTime, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var driveMod) ||
            !DateTimeOffset.TryParse(fileLastActivityDate, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var fileMod))
            return IndexSyncState.Unknown;

        // The test is strict: a drive stamp five minutes later than the newest file stamp gives
        // Behind, while equal stamps or a drive stamp older than the file stamp give Current.
        return driveMod > fileMod ? IndexSyncState.Behind : IndexSyncState.Current;
    }
}

/// <summary>
/// Generic faceted-report row shape. Carries the group reference id (extension,
/// folder, owner, drive, quarter, etc.) and a dictionary of <c>metric → value</c> pairs.
/// Columns not requested or not applicable for the (group, metric) combination are
/// omitted — the table is sparse.
/// </summary>
public sealed class FacetedReportRow
{
    public string GroupByReferenceId { get; set; } = "";
    public Dictionary<FenneRia.Common.Models.Analytics.AnalyticsMetric, double> Measures { get; set; } = new();
}

/// <summary>
/// Row shape returned by <c>analytics_aggregates</c> snapshot reads.
/// Wide-table representation of one (DriveId/Site, ScannedAtUtc, Metric, GroupType,
/// GroupByReferenceId, AggregateType) cell. Used by the trend forecast lane and
/// dashboards that need historical context alongside the live facts.
/// </summary>
public sealed class AnalyticsAggregateRow
{
    public DateTime ScannedAtUtc { get; set; }
    public string DriveId { get; set; }                                  // null for site/cross-tenant rollups
    public string ScanJobId { get; set; }
    public FenneRia.Common.Models.Analytics.AnalyticsMetric Metric { get; set; }
    public FenneRia.Common.Models.Analytics.AnalyticsGroupType GroupType { get; set; }
    public string GroupByReferenceId { get; set; } = "";
    public FenneRia.Common.Models.Analytics.AnalyticsAggregateType AggregateType { get; set; }
    public double AggregateValue { get; set; }
    public double? DeltaFromPriorValue { get; set; }
}

public class DuplicateGroup
{
    public string Key { get; set; } = "";
    public long Size { get; set; }
    public List<DuplicateFile> Files { get; set; } = new();
}

public class ExtensionBreakdown
{
    public string Extension { get; set; } = "";
    public int Count { get; set; }
    public long TotalSize { get; set; }
}

public class FolderDuplicateLink
{
    public string FolderA { get; set; } = "";
    public string FolderB { get; set; } = "";
    public int SharedGroupCount { get; set; }
    public long SharedBytes { get; set; }
}

public class MetadataFieldRate
{
    public string FieldName { get; set; } = "";
    public string ColumnName { get; set; } = "";
    public int FilledCount { get; set; }
    public double FillRate { get; set; }
}

public class MetadataHeatmapCell
{
    public string Extension { get; set; } = "";
    public string ColumnName { get; set; } = "";
    public int FilledCount { get; set; }
    public int TotalCount { get; set; }
    /// <summary>
    /// Computes a 0–100 percentage on each read when FilledCount does not exceed TotalCount: 3
    /// filled of 12 gives 100 × 3 / 12 = 25. The 100d literal forces double arithmetic, since
    /// integer division would turn 3 / 12 into 0, and a zero TotalCount returns 0 instead of
    /// dividing.
    /// </summary>
    public double FillRate => TotalCount != 0 ? 100d * FilledCount / TotalCount : 0;
}

public class MetadataQualityResult
{
    /// <summary>Number of files analysed — the denominator the fill rates at the top of this
    /// report are computed against.</summary>
    public int TotalFiles { get; set; }
    /// <summary>
    /// AverageFillRate and the per-field FillRate values are stored rather than derived here, so
    /// nothing in this class keeps them consistent with TotalFiles or FieldRates.
    /// </summary>
    public double AverageFillRate { get; set; }
    public int ColumnCount { get; set; }
    public int CustomColumnCount { get; set; }
    public List<MetadataFieldRate> FieldRates { get; set; } = new();
}

public class MetadataSuggestion
{
    public string ItemId { get; set; } = "";
    public string ColumnName { get; set; } = "";
    public string SuggestedValue { get; set; } = "";
    public int SiblingMatchCount { get; set; }
    public int SiblingTotalCount { get; set; }
}

public class NamingDetailFile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string ParentPath { get; set; } = "";
    public string DriveId { get; set; } = "";
    public long Size { get; set; }
    public string Extension { get; set; } = "";
    public string LastModified { get; set; }
    public string LastModifiedBy { get; set; } = "";
    public List<string> MatchedPatterns { get; set; } = new();
}

public class NamingDetailResult
{
    public int TotalCount { get; set; }
    public List<NamingDetailFile> Files { get; set; } = new();
}

public class NamingIssuesResult
{
    public int TotalIssueCount { get; set; }
    public long TotalAffectedSize { get; set; }
    public List<NamingIssueCategory> Categories { get; set; } = new();
}

public class OwnerBreakdown
{
    public string Owner { get; set; } = "";
    public int FileCount { get; set; }
    public long TotalSize { get; set; }
}

public class OwnerExtensionBreakdown
{
    public string Owner { get; set; } = "";
    public string Extension { get; set; } = "";
    public int Count { get; set; }
    public long TotalSize { get; set; }
}

/// <summary>
/// A flat fact set grouped into five sections by the comments below, which line up by name with the
/// five dimension scores in ReadinessScoreRecord; each list starts empty and each scalar defaults
/// to zero.
/// </summary>
public sealed class ReadinessFacts
{
    // Top Duplicate Groups
    public int FileCount { get; set; }
    public int DupGroupCount { get; set; }
    public int DupFileCount { get; set; }
    public long ReclaimableBytes { get; set; }
    public List<DuplicateGroup> TopDupGroups { get; set; } = new();

    // Missing Metadata
    public double MetaAvgFillRate { get; set; }
    public int MetaFieldCount { get; set; }
    public int MetaCustomColumnCount { get; set; }
    public List<MetadataFieldRate> MetaFieldRates { get; set; } = new();

    // Stale Content
    public int StaleCount { get; set; }
    public long StaleSize { get; set; }
    public List<StaleFile> StalestFiles { get; set; } = new();

    // Naming Hygiene
    public int NamingIssueCount { get; set; }
    public int NamingCopyOfCount { get; set; }
    public List<NamingIssueCategory> NamingCategories { get; set; } = new();

    // Noise & Clutter
    public int EmptyFolderCount { get; set; }
    public List<EmptyFolderInfo> EmptyFolders { get; set; } = new();
    public int RecycleBinCount { get; set; }
}

/// <summary>
/// Composite and the five dimension scores are plain stored integers; no member derives Composite
/// from the others, so the caller must set all six.
/// </summary>
public class ReadinessScoreRecord
{
    public int Composite { get; set; }
    public int DuplicateScore { get; set; }
    public int MetadataScore { get; set; }
    public int FreshnessScore { get; set; }
    public int NamingScore { get; set; }
    public int NoiseScore { get; set; }
    public DateTime ScoredAt { get; set; }
    public string TriggerDescription { get; set; } = "";
}

/// <summary>
/// A single entry of StaleContentResult.AgeBuckets, pairing a text label with a file count and byte
/// total.
/// </summary>
public class AgeBucket
{
    public string Label { get; set; } = "";
    public int FileCount { get; set; }
    public long TotalSize { get; set; }
}
