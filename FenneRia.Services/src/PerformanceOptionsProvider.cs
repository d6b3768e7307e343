/*
 * Builds the PerformanceOptions that callers read on each access of Current. When the tenant
 * settings store is not available, or reading it throws InvalidOperationException, the result is a
 * property-by-property copy of the DI-bound options. Otherwise a snapshot is built in which nine
 * tunables come from ISettingsService.GetInt under "perf." keys, each call given the DI value as
 * its fallback. The remaining tunables are copied from the DI options unchanged.
 */
using Microsoft.Extensions.Options;
using FenneRia.Services.Services.Settings;
namespace FenneRia.Services.Services
{
    /// <summary>
    /// Settings-backed implementation of <see cref="IPerformanceOptionsProvider"/>.
    /// Reads DI-registered
    /// <see cref="PerformanceOptions"/> as the fallback, then overlays any
    /// per-tenant operational knob from the <c>Settings</c> table when
    /// <see cref="ISettingsService.IsTenantStoreAvailable"/> is true.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Key naming convention.</b> Per-tenant keys use the <c>perf.</c> prefix.
    /// </para>
    /// <para>
    /// <b>Immutable-after-creation classification.</b> Only the tunables that
    /// need per-tenant control are promoted here.
    /// All remaining knobs stay on their DI defaults from
    /// <see cref="PerformanceOptions"/> regardless of tenant state.
    /// </para>
    /// </remarks>
    public sealed class PerformanceOptionsProvider : IPerformanceOptionsProvider
    {
        /// <summary>
        /// DI-bound options; they supply every DI-static value and are the fallback for every
        /// per-tenant key.
        /// </summary>
        private readonly IOptions<PerformanceOptions> _defaults;
        /// <summary>
        /// Supplies IsTenantStoreAvailable and the per-tenant integer lookups that Snapshot reads.
        /// </summary>
        private readonly ISettingsService _settings;

        public PerformanceOptionsProvider(
            IOptions<PerformanceOptions> defaults,
            ISettingsService settings)
        {
            _defaults = defaults;
            _settings = settings;
        }

        /// <summary>
        /// Has no caching: each read builds a new PerformanceOptions and, when the store is
        /// available, repeats every GetInt call. Changing a property on the returned object
        /// therefore leaves _defaults.Value untouched, and a later read can differ as tenant
        /// settings change.
        /// </summary>
        public PerformanceOptions Current
        {
            get
            {
                // Read once so the availability check and whichever builder runs work from the
                // same DI instance.
                var d = _defaults.Value;
                // Tenant not initialised yet → DI defaults verbatim.
                if (!_settings.IsTenantStoreAvailable)
                    return CloneDefaults(d);

                // SettingsService.GetInt may throw InvalidOperationException
                // in the narrow window between IsTenantStoreAvailable flipping
                // true and the tenant ConnectionString being assigned.
                try
                {
                    // If any one of the nine GetInt calls throws, the whole snapshot is dropped
                    // and the caller receives pure defaults rather than a partly overlaid mix.
                    return Snapshot(d);
                }
                catch (InvalidOperationException)
                {
                    // Only InvalidOperationException is caught here; any other exception type from
                    // the settings lookup propagates to the caller of Current.
                    return CloneDefaults(d);
                }
            }
        }

        /// <summary>
        /// Nine properties are read through GetInt: GraphPageSize, WorkerCount,
        /// MaxTransientRetries, BulkTimeoutSeconds, BrowseTimeoutSeconds, TransferConcurrency,
        /// DeltaBatchSize, HealthProbeTimeoutSeconds and StalenessThresholdSeconds. Every other
        /// property is copied from d. For example, with a DI WorkerCount of 4, the 4 is what GetInt
        /// receives as the fallback for "perf.workerCount". StalenessThresholdSeconds casts its
        /// default to int so it fits GetInt's int fallback. A property added to PerformanceOptions
        /// must be listed here and in CloneDefaults, or it silently keeps the type's own initial
        /// value.
        /// </summary>
        private PerformanceOptions Snapshot(PerformanceOptions d) => new()
        {
            GraphPageSize           = _settings.GetInt("perf.graphPageSize",           d.GraphPageSize),
            WorkerCount             = _settings.GetInt("perf.workerCount",             d.WorkerCount),
            MaxTransientRetries     = _settings.GetInt("perf.maxTransientRetries",     d.MaxTransientRetries),
            RetryBaseDelaySeconds   = d.RetryBaseDelaySeconds,                                // DI-static
            BulkTimeoutSeconds      = _settings.GetInt("perf.bulkTimeoutSeconds",      d.BulkTimeoutSeconds),
            BrowseTimeoutSeconds    = _settings.GetInt("perf.browseTimeoutSeconds",    d.BrowseTimeoutSeconds),
            ThrottleDefaultSeconds  = d.ThrottleDefaultSeconds,                               // DI-static
            ThrottleMaxSeconds      = d.ThrottleMaxSeconds,                                   // DI-static
            UploadThresholdBytes    = d.UploadThresholdBytes,                                 // DI-static
            ChunkSizeBytes          = d.ChunkSizeBytes,                                       // DI-static
            CopyConcurrency         = d.CopyConcurrency,                                      // DI-static
            TransferConcurrency     = _settings.GetInt("perf.transferConcurrency",     d.TransferConcurrency),
            ExportBatchSize         = d.ExportBatchSize,                                      // DI-static
            RequestLimit                = d.RequestLimit,                                     // DI-static
            ExportProgressIntervalMs    = d.ExportProgressIntervalMs,                         // DI-static
            WriteLockTimeoutMs          = d.WriteLockTimeoutMs,                               // DI-static
            AnalysisQueryTimeoutSeconds = d.AnalysisQueryTimeoutSeconds,                      // DI-static
            DeltaBatchSize              = _settings.GetInt("perf.deltaBatchSize",          d.DeltaBatchSize),
            SqliteDeleteChunkSize       = d.SqliteDeleteChunkSize,                            // DI-static
            AuthLockTimeoutMs               = d.AuthLockTimeoutMs,               // DI-static
            LogoutLockTimeoutMs         = d.LogoutLockTimeoutMs,                              // DI-static
            HealthProbeTimeoutSeconds   = _settings.GetInt("perf.healthProbeTimeoutSeconds",  d.HealthProbeTimeoutSeconds),
            StalenessThresholdSeconds   = _settings.GetInt("perf.stalenessThresholdSeconds",
                                                           (int)d.StalenessThresholdSeconds),
            TelemetryExportIntervalMs   = d.TelemetryExportIntervalMs,                        // DI-static
            GraphBatchMaxSize           = d.GraphBatchMaxSize,                                // DI-static
            GraphBatchMaxRetries        = d.GraphBatchMaxRetries,                             // DI-static
        };

        /// <summary>
        /// Copies every property listed in Snapshot straight from d with no settings lookup. It is
        /// static because it touches no instance state, so it is also safe to use on the paths
        /// where the tenant store is unavailable or has just thrown.
        /// </summary>
        private static PerformanceOptions CloneDefaults(PerformanceOptions d) => new()
        {
            GraphPageSize           = d.GraphPageSize,
            WorkerCount             = d.WorkerCount,
            MaxTransientRetries     = d.MaxTransientRetries,
            RetryBaseDelaySeconds   = d.RetryBaseDelaySeconds,
            BulkTimeoutSeconds      = d.BulkTimeoutSeconds,
            BrowseTimeoutSeconds    = d.BrowseTimeoutSeconds,
            ThrottleDefaultSeconds  = d.ThrottleDefaultSeconds,
            ThrottleMaxSeconds      = d.ThrottleMaxSeconds,
            UploadThresholdBytes    = d.UploadThresholdBytes,
            ChunkSizeBytes          = d.ChunkSizeBytes,
            CopyConcurrency         = d.CopyConcurrency,
            TransferConcurrency     = d.TransferConcurrency,
            ExportBatchSize         = d.ExportBatchSize,
            RequestLimit            = d.RequestLimit,
            ExportProgressIntervalMs    = d.ExportProgressIntervalMs,
            WriteLockTimeoutMs          = d.WriteLockTimeoutMs,
            AnalysisQueryTimeoutSeconds = d.AnalysisQueryTimeoutSeconds,
            DeltaBatchSize              = d.DeltaBatchSize,
            SqliteDeleteChunkSize       = d.SqliteDeleteChunkSize,
            AuthLockTimeoutMs               = d.AuthLockTimeoutMs,
            LogoutLockTimeoutMs         = d.LogoutLockTimeoutMs,
            HealthProbeTimeoutSeconds   = d.HealthProbeTimeoutSeconds,
            StalenessThresholdSeconds   = d.StalenessThresholdSeconds,
            TelemetryExportIntervalMs   = d.TelemetryExportIntervalMs,
            GraphBatchMaxSize           = d.GraphBatchMaxSize,
            GraphBatchMaxRetries        = d.GraphBatchMaxRetries,
        };
    }
}
