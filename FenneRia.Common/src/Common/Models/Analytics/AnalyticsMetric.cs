namespace FenneRia.Common.Models.Analytics;

/// <summary>
/// Canonical metric names for analytics aggregation.
/// </summary>
public enum AnalyticsMetric
{
    /// <summary>Duplicate file count.</summary>
    DuplicateFileCount = 0,

    /// <summary>Duplicate group count.</summary>
    DuplicateGroupCount = 1,

    /// <summary>Reclaimable bytes from duplicates.</summary>
    ReclaimableBytes = 2,

    /// <summary>Stale file count.</summary>
    StaleFileCount = 3,

    /// <summary>Stale file size in bytes.</summary>
    StaleSizeBytes = 4,

    /// <summary>Naming issue count.</summary>
    NamingIssueCount = 5,

    /// <summary>Metadata gap count (missing metadata).</summary>
    MetadataGapCount = 6,

    /// <summary>Empty folder count.</summary>
    EmptyFolderCount = 7,

    /// <summary>Recycle bin item count.</summary>
    RecycleBinItemCount = 8,

    /// <summary>Recycle bin size in bytes.</summary>
    RecycleBinBytes = 9,

    /// <summary>Total file count.</summary>
    TotalFileCount = 10,

    /// <summary>Total file size in bytes.</summary>
    TotalSizeBytes = 11,

    /// <summary>Composite health score.</summary>
    CompositeScore = 12,

    /// <summary>Duplicate sub-score.</summary>
    DuplicateScore = 13,

    /// <summary>Metadata sub-score.</summary>
    MetadataScore = 14,

    /// <summary>Freshness sub-score.</summary>
    FreshnessScore = 15,

    /// <summary>Naming sub-score.</summary>
    NamingScore = 16,

    /// <summary>Noise sub-score.</summary>
    NoiseScore = 17,

    /// <summary>Count of items with any exposure.</summary>
    ExposedItemCount = 18,

    /// <summary>Count of anyone-with-link exposures.</summary>
    AnyoneLinkCount = 19,

    /// <summary>Count of organization-wide link exposures.</summary>
    OrgLinkCount = 20,

    /// <summary>Average exposure score across exposed items.</summary>
    AvgExposureScore = 21,

    /// <summary>Count of stale shares.</summary>
    StaleShareCount = 22,

    // Names the aggregate builder uses for the same stored metrics.
    FileCount = TotalFileCount,
    TotalItemCount = TotalFileCount,
    StorageUsed = TotalSizeBytes,
    WastedStorage = ReclaimableBytes,
    StaleSize = StaleSizeBytes,
    RecycleBinSize = RecycleBinBytes,
    MissingMetadataCount = MetadataGapCount,
    ReadinessIndex = CompositeScore,
    ReadinessDup = DuplicateScore,
    ReadinessMeta = MetadataScore,
    ReadinessFresh = FreshnessScore,
    ReadinessNaming = NamingScore,
    ReadinessNoise = NoiseScore,
    ProtectExposedItemCount = ExposedItemCount,
    ProtectAnyoneFindingCount = AnyoneLinkCount,
    ProtectOrgFindingCount = OrgLinkCount,
    ProtectAvgExposureScore = AvgExposureScore,
    ProtectStaleShareCount = StaleShareCount
}
