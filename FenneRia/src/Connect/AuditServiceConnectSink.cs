using System.Text.Json;
using FenneRia.Connect.Common;
using FenneRia.Models;
using FenneRia.Services.Services;
using Microsoft.Extensions.Logging;

namespace FenneRia.Connect;

/// <summary>
/// Writes each Connect call to the signed-in account's audit log, as an entry of controller
/// "Connect" named after the capability. Only the capability, risk, outcome, duration and the
/// calling client are kept; no arguments or results.
/// </summary>
internal sealed class AuditServiceConnectSink : IConnectAuditSink
{
    private readonly IAuditService _audit;
    private readonly ILogger<AuditServiceConnectSink> _logger;

    public AuditServiceConnectSink(IAuditService audit, ILogger<AuditServiceConnectSink> logger)
    {
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// The write runs in the background, so a capability call never waits on the database; a
    /// failed write is logged.
    /// </summary>
    public void Record(string capability, RiskClass risk, string outcome, TimeSpan duration, CapabilityContext context)
    {
        var entry = new AuditLogEntry
        {
            Timestamp = DateTime.UtcNow,
            ControllerName = "Connect",
            ActionName = capability,
            Outcome = outcome,
            DetailsJson = JsonSerializer.Serialize(new
            {
                risk = risk.ToString(),
                durationMs = (long)duration.TotalMilliseconds,
                correlationId = context.CorrelationId,
                client = context.ClientName,
                clientVersion = context.ClientVersion,
                dryRun = context.DryRun
            })
        };

        _ = WriteAsync(entry);
    }

    private async Task WriteAsync(AuditLogEntry entry)
    {
        try
        {
            await _audit.RecordAsync(entry).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write the audit entry for Connect call {Capability}", entry.ActionName);
        }
    }
}
