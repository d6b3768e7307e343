using FenneRia.Connect.Common;
using FenneRia.Diagnostics;

namespace FenneRia.Connect;

/// <summary>
/// Counts each Connect call in the process telemetry: tool, risk and outcome, and its duration.
/// </summary>
internal sealed class TelemetryConnectSink : IConnectAuditSink
{
    public void Record(string capability, RiskClass risk, string outcome, TimeSpan duration, CapabilityContext context) =>
        ConnectTelemetry.RecordCall(capability, risk.ToString(), outcome, duration.TotalMilliseconds);
}
