namespace FenneRia.Services.Services;

/// <summary>
/// Performance thresholds, timeouts and sizes, bound from the "Performance" settings section.
/// <see cref="PerformanceOptionsProvider"/> overlays the per-tenant <c>perf.</c> overrides on
/// these values; the Settings page bounds the ones a user may tune.
/// </summary>
public sealed class PerformanceOptions
{
    /// <summary>The largest page Graph returns for one request.</summary>
    public const int MaxGraphPageSize = 999;

    /// <summary>The built-in values, before any settings section or override.</summary>
    public static PerformanceOptions Defaults => new();

    public int GraphPageSize { get; set; } = 200;
    public int WorkerCount { get; set; } = 4;
    public int MaxTransientRetries { get; set; } = 3;
    public int RetryBaseDelaySeconds { get; set; } = 2;
    public int BulkTimeoutSeconds { get; set; } = 100;
    public int BrowseTimeoutSeconds { get; set; } = 30;
    public int ThrottleDefaultSeconds { get; set; } = 10;
    public int ThrottleMaxSeconds { get; set; } = 120;
    /// <summary>Files above this size upload through an upload session (Graph's single PUT takes up to 4 MB).</summary>
    public long UploadThresholdBytes { get; set; } = 4L * 1024 * 1024;
    /// <summary>Upload-session chunk size; Graph needs a multiple of 320 KiB.</summary>
    public int ChunkSizeBytes { get; set; } = 32 * 320 * 1024;
    public int CopyConcurrency { get; set; } = 4;
    public int TransferConcurrency { get; set; } = 4;
    public int ExportBatchSize { get; set; } = 500;
    public int RequestLimit { get; set; } = 1000;
    public int ExportProgressIntervalMs { get; set; } = 500;
    public int WriteLockTimeoutMs { get; set; } = 30000;
    public int AnalysisQueryTimeoutSeconds { get; set; } = 60;
    public int DeltaBatchSize { get; set; } = 200;
    /// <summary>How long a download's delta enumeration may run before it stops listing.</summary>
    public int DeltaEnumerationBudgetSeconds { get; set; } = 300;
    public int SqliteDeleteChunkSize { get; set; } = 500;
    public int AuthLockTimeoutMs { get; set; } = 30000;
    public int LogoutLockTimeoutMs { get; set; } = 30000;
    public int HealthProbeTimeoutSeconds { get; set; } = 10;
    /// <summary>A monitored background task with no heartbeat for longer than this is stale.</summary>
    public long StalenessThresholdSeconds { get; set; } = 24 * 3600;
    public int TelemetryExportIntervalMs { get; set; } = 60000;
    /// <summary>Requests per Graph <c>$batch</c> (Graph accepts at most 20).</summary>
    public int GraphBatchMaxSize { get; set; } = 20;
    public int GraphBatchMaxRetries { get; set; } = 3;
}
