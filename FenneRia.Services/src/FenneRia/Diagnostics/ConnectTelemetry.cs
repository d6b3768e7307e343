/*
 * Records MCP call metrics and the live connection count through the meters on SpfmDiagnostics.
 */
namespace FenneRia.Diagnostics;


/// <summary>OpenTelemetry facade.</summary>

public static class ConnectTelemetry
{
    /// <summary>Record the low-cardinality MCP call metrics.</summary>

    public static void RecordCall(string tool, string risk, string outcome, double durationMs)
    {
        // Counts each call once, tagged by tool, risk and outcome.
        SpfmDiagnostics.McpCalls.Add(1, new KeyValuePair<string, object?>("tool", tool),
            new KeyValuePair<string, object?>("risk", risk),
            new KeyValuePair<string, object?>("outcome", outcome));
        // The duration leaves out risk, so its series are split only by tool and outcome.
        SpfmDiagnostics.McpCallDurationMs.Record(durationMs, new KeyValuePair<string, object?>("tool", tool),
            new KeyValuePair<string, object?>("outcome", outcome));
    }

    /// <summary>Expose the current HTTP connection count.</summary>

    public static void ObserveConnections(Func<int> activeConnections) => SpfmDiagnostics.ObserveMcpConnections(activeConnections);
}
