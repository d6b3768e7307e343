/*
 * Job kinds, statuses, progress modes and failure reasons, with string-constant tables giving the
 * exact text stored in the Jobs Type and Status columns. The enums serialize by member name
 * through JsonStringEnumConverter and carry Description text for display, except JobProgressKind,
 * which has neither. Alias members share a value with an earlier member, so the two names compare
 * equal and either can be used.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace FenneRia.Models;

/// <summary>
/// IndexScope is declared equal to Scan, so JobType.IndexScope == JobType.Scan holds and both have
/// value 0. Members are numbered by position, so CleanupDuplicates is 14, and inserting a member
/// above it shifts it and every later value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum JobType
{
    [Description("Cleanup Scan")]
    Scan,
    [Description("Index")]
    IndexBackground,
    [Description("Analysis")]
    Analysis,
    [Description("Cleanup")]
    Cleanup,
    [Description("Export")]
    Export,
    [Description("Copy")]
    Copy,
    [Description("Metadata Scan")]
    MetadataScan,
    [Description("Analysis Recovery")]
    AnalysisRecovery,
    [Description("Tenant Quick Scan")]
    TenantQuickScan,
    [Description("Multi-Site Scan")]
    MultiSiteScan,
    [Description("Upload")]
    Upload,
    [Description("Download")]
    Download,
    [Description("Cost Analysis")]
    CostAnalysis,
    [Description("Recycle Restore")] RecycleRestore,
    // Cleanup tabs: the five scan-backed recommendation surfaces.
    [Description("Duplicate Cleanup")]
    CleanupDuplicates,
    [Description("Freshness Cleanup")]
    CleanupFreshness,
    [Description("Metadata Cleanup")]
    CleanupMetadata,
    [Description("Naming Cleanup")]
    CleanupNaming,
    [Description("Index Noise Cleanup")]
    CleanupNoise,
    [Description("Search")]
    BroadSearch,
    [Description("Sync")]
    Sync,
    [Description("Transfer")]
    TransferFiles,
    [Description("Site Report")]
    SiteReport,
    [Description("Comparison")]
    ComparisonScan,
    [Description("Authoring")]
    AuthoringWorker,
    [Description("Remeasure Baseline")]
    RemeasureBaseline,
    // Second name of the crawl job type, as the index-health queries name it.
    IndexScope = Scan
}

// String form of JobType as persisted in the Jobs.Type column (named constants keep
// call sites literal-free). Values are FROZEN: on-disk rows depend on them verbatim.
public static class JobTypeNames
{
    /// <summary>
    /// Each literal here is spelled exactly like the JobType member it names, e.g. "CleanupNoise"
    /// for JobType.CleanupNoise.
    /// </summary>
    public const string Scan = "Scan";
    public const string IndexBackground = "IndexBackground";
    public const string Analysis = "Analysis";
    public const string Cleanup = "Cleanup";
    public const string Export = "Export";
    public const string Copy = "Copy";
    public const string MetadataScan = "MetadataScan";
    public const string AnalysisRecovery = "AnalysisRecovery";
    public const string TenantQuickScan = "TenantQuickScan";
    public const string MultiSiteScan = "MultiSiteScan";
    public const string Upload = "Upload";
    public const string Download = "Download";
    public const string CostAnalysis = "CostAnalysis";
    public const string CleanupDuplicates = "CleanupDuplicates";
    public const string CleanupFreshness = "CleanupFreshness";
    public const string CleanupMetadata = "CleanupMetadata";
    public const string CleanupNaming = "CleanupNaming";
    public const string CleanupNoise = "CleanupNoise";
    public const string RecycleRestore = "RecycleRestore";
    /// <summary>
    /// Unlike the literals above, nameof ties this string to the enum member, so renaming
    /// JobType.BroadSearch would also change the stored text.
    /// </summary>
    public const string BroadSearch = nameof(JobType.BroadSearch);
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum JobStatus
{
    [Description("Queued")]
    Queued,
    [Description("Running")]
    Running,
    [Description("Completed")]
    Completed,
    [Description("Failed")]
    Failed,
    [Description("Paused")]
    Paused,
    [Description("Cancelled")]
    Cancelled,
    /// <summary>
    /// Pausing is the last member, value 6, after Cancelled rather than beside Paused.
    /// </summary>
    [Description("Pausing")]
    Pausing
}

/// <summary>
/// Every alias equals Determinate (0), so JobProgressKind.Streaming == JobProgressKind.Determinate
/// is true and Indeterminate (1) is the only distinct value.
/// </summary>
public enum JobProgressKind
{
    Determinate,
    Indeterminate,
    // Names the jobs use; the job service only tells Indeterminate from the rest.
    Percent = Determinate,
    Count = Determinate,
    ProcessedOverTotal = Determinate,
    Scan = Determinate,
    Sequential = Determinate,
    Items = Determinate,
    ItemCount = Determinate,
    Streaming = Determinate,
    Bar = Determinate
}

/// <summary>
/// Exception is declared equal to ErrorCaught (value 8), and both carry the Description "Error", so
/// either name yields the same display text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum JobFailureReason
{
    [Description("None")]
    None,
    [Description("Orphaned by app restart")]
    Orphaned,
    [Description("Permission denied")]
    PermissionDenied,
    [Description("Authentication expired")]
    AuthExpired,
    [Description("Network error")]
    NetworkError,
    [Description("Cancelled")]
    Cancelled,
    [Description("Unknown")]
    Unknown,
    [Description("Application exited")]
    ApplicationExit,
    [Description("Error")]
    ErrorCaught,
    [Description("Error")]
    Exception = ErrorCaught
}

// String form of JobStatus as persisted in the Jobs.Status column (named constants keep
// call sites literal-free, see JobTypeNames above). Frozen — on-disk rows parse as these.
public static class JobStatusNames
{
    /// <summary>
    /// These use nameof, so each string follows the JobStatus member name; JobStatus.Queued gives
    /// "Queued".
    /// </summary>
    public const string Queued = nameof(JobStatus.Queued);
    public const string Running = nameof(JobStatus.Running);
    public const string Completed = nameof(JobStatus.Completed);
    public const string Failed = nameof(JobStatus.Failed);
    public const string Paused = nameof(JobStatus.Paused);
    public const string Cancelled = nameof(JobStatus.Cancelled);
    public const string Pausing = nameof(JobStatus.Pausing);
    /// <summary>
    /// Enum.Parse of this text into JobStatus would throw, since no member has that name.
    /// </summary>
    public const string Indexing = "Indexing"; // jobs.kind form only, never a Status/Type value
}

/// <summary>
/// Per-item outcome inside a job's details: Failed is 0 and Skipped is 1, written as names in JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum JobDetailItemStatus
{
    [Description("Failed")]
    Failed,
    [Description("Skipped")]
    Skipped
}
