using System.Diagnostics.Metrics;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Shared OpenTelemetry primitives for cache instrumentation.
/// Activity names are fixed <c>SPFM.*</c> literals for
/// interoperability with external collectors and dashboards.
/// </summary>
internal static class CacheDiagnostics
{
    /// <summary>
    /// The source name is fixed text that collectors subscribe to; renaming it silently stops cache
    /// traces from being collected.
    /// </summary>
    public static readonly System.Diagnostics.ActivitySource CacheActivitySource =
        new("SPFM.Cache");
}
