/*
 * Holds the app's .NET metrics and tracing instruments in one static class: five meters and two
 * activity sources, all stamped with the executing assembly's version, plus the counters and
 * histograms that components record into. MeterNames and ActivitySourceNames expose these names so
 * telemetry registration can subscribe to them; a meter or source left out of its array is never
 * exported. Instruments are built by static initializers, so each exists once per process and
 * every caller shares it. The MCP connection gauge is the only instrument created later, on the
 * first ObserveMcpConnections call.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Reflection;

namespace FenneRia.Diagnostics;

internal static class SpfmDiagnostics
{
    public const string ServiceName = "SPFM";

    private static string GetAssemblyVersion()
    {
        var ver = Assembly.GetExecutingAssembly().GetName().Version;
        return ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "0.0.0";
    }

    /// <summary>
    /// Must stay above the meters and activity sources: static field initializers run in textual
    /// order, so if this field came after them it would still be null when they read it.
    /// </summary>
    private static readonly string AssemblyVersion = GetAssemblyVersion();

    // ── Meters ──────────────────────────────────────────────

    private static readonly Meter CacheMeter = new("SPFM.Cache", AssemblyVersion);
    /// <summary>
    /// Each meter groups one area's instruments, and its name is what MeterNames publishes for
    /// subscription.
    /// </summary>
    private static readonly Meter GraphMeter = new("SPFM.Graph", AssemblyVersion);
    private static readonly Meter JobMeter = new("SPFM.Jobs", AssemblyVersion);
    private static readonly Meter SearchMeter = new("SPFM.Search", AssemblyVersion);
    private static readonly Meter ConnectMeter = new("SPFM.Connect", AssemblyVersion);

    /// <summary>Meter names registered via AddMeter() in TelemetryRegistration.</summary>
    public static readonly string[] MeterNames =
    [
        CacheMeter.Name,
        GraphMeter.Name,
        JobMeter.Name,
        SearchMeter.Name,
        ConnectMeter.Name,
    ];

    // ── Cache Instruments ───────────────────────────────────

    public static readonly Counter<long> CacheReadOps =
        CacheMeter.CreateCounter<long>("spfm.cache.read_ops", "ops", "Number of cache read-lock acquisitions");

    public static readonly Counter<long> CacheWriteOps =
        CacheMeter.CreateCounter<long>("spfm.cache.write_ops", "ops", "Number of cache write-lock acquisitions");

    public static readonly Counter<long> CacheLockTimeouts =
        CacheMeter.CreateCounter<long>("spfm.cache.lock_timeouts", "ops", "Number of lock acquisition timeouts");

    /// <summary>
    /// Recorded as double milliseconds, so fractional waits are kept rather than rounded to whole
    /// numbers.
    /// </summary>
    public static readonly Histogram<double> CacheLockWaitMs =
        CacheMeter.CreateHistogram<double>("spfm.cache.lock_wait_ms", "ms", "Lock acquisition wait time");

    /// <summary>
    /// Counts items rather than operations, so one bulk upsert can add many.
    /// </summary>
    public static readonly Counter<long> CacheItemsInserted =
        CacheMeter.CreateCounter<long>("spfm.cache.items_inserted", "items", "Total items inserted/upserted");

    // ── Graph Instruments ───────────────────────────────────

    public static readonly Counter<long> GraphApiCalls =
        GraphMeter.CreateCounter<long>("spfm.graph.api_calls", "calls", "Total Graph API HTTP requests");

    public static readonly Counter<long> GraphApiErrors =
        GraphMeter.CreateCounter<long>("spfm.graph.api_errors", "errors", "Graph API error responses (4xx/5xx)");

    /// <summary>
    /// Narrower than GraphApiErrors: per its description, it counts only 429 responses.
    /// </summary>
    public static readonly Counter<long> GraphApiThrottles =
        GraphMeter.CreateCounter<long>("spfm.graph.api_throttles", "throttles", "Graph API 429 throttle responses");

    public static readonly Histogram<double> GraphApiLatencyMs =
        GraphMeter.CreateHistogram<double>("spfm.graph.api_latency_ms", "ms", "Graph API request latency");

    public static readonly Counter<long> GraphApiRetries =
        GraphMeter.CreateCounter<long>("spfm.graph.api_retries", "retries", "Graph API transient retries");

    // ── Job Instruments ─────────────────────────────────────

    public static readonly Counter<long> JobsCreated =
        JobMeter.CreateCounter<long>("spfm.jobs.created", "jobs", "Total jobs created");

    /// <summary>
    /// Terminal outcomes are split across three counters rather than one counter with an outcome
    /// tag.
    /// </summary>
    public static readonly Counter<long> JobsCompleted =
        JobMeter.CreateCounter<long>("spfm.jobs.completed", "jobs", "Total jobs completed successfully");

    public static readonly Counter<long> JobsFailed =
        JobMeter.CreateCounter<long>("spfm.jobs.failed", "jobs", "Total jobs that failed");

    public static readonly Counter<long> JobsCancelled =
        JobMeter.CreateCounter<long>("spfm.jobs.cancelled", "jobs", "Total jobs cancelled");

    // ── Search Instruments ───────────────────────────────────

    public static readonly Counter<long> SearchCompleted =
        SearchMeter.CreateCounter<long>("spfm.search.completed", "searches",
            "Completed search executions, tagged with sanitized/bucketed dimensions only " +
            "(never query text, names, paths, URLs, or identity)");

    // ── Connect (MCP) Instruments ───────────────────────────

    public static readonly Counter<long> McpCalls =
        ConnectMeter.CreateCounter<long>("spfm.connect.mcp_calls", "calls", "MCP tool calls, tagged by tool, risk and outcome");

    /// <summary>
    /// Paired with McpCalls and measured in milliseconds.
    /// </summary>
    public static readonly Histogram<double> McpCallDurationMs =
        ConnectMeter.CreateHistogram<double>("spfm.connect.mcp_call_duration_ms", "ms", "MCP tool call duration");

    /// <summary>
    /// Current connection-count callback; stays null until ObserveMcpConnections is first called,
    /// and the gauge reads it on every collection.
    /// </summary>
    private static Func<int>? _mcpConnections;

    /// <summary>
    /// Reports the endpoint's open connections through an observable gauge; the gauge is created
    /// on the first call and later calls replace the source.
    /// </summary>
    public static void ObserveMcpConnections(Func<int> activeConnections)
    {
        // Exchange stores the new callback atomically and returns the old one, so only a call that
        // finds null creates the gauge, even when calls are concurrent. The gauge lambda reads the
        // field on each collection instead of capturing the delegate, which is how later calls
        // replace the source; it reports 0 if no callback is set.
        if (Interlocked.Exchange(ref _mcpConnections, activeConnections) is null)
            ConnectMeter.CreateObservableGauge("spfm.connect.mcp_connections", () => _mcpConnections?.Invoke() ?? 0, "connections", "Open MCP endpoint connections");
    }

    // ── Activity Sources ────────────────────────────────────

    public static readonly ActivitySource GraphActivitySource = new("SPFM.Graph", AssemblyVersion);
    /// <summary>
    /// These share names with the Graph and Cache meters, but tracing subscribes only through
    /// ActivitySourceNames.
    /// </summary>
    public static readonly ActivitySource CacheActivitySource = new("SPFM.Cache", AssemblyVersion);

    /// <summary>Activity source names registered via AddSource() in TelemetryRegistration.</summary>
    public static readonly string[] ActivitySourceNames =
    [
        GraphActivitySource.Name,
        CacheActivitySource.Name,
    ];
}
