using FenneRia.Connect.Common;
using Microsoft.Extensions.Logging;

namespace FenneRia.Connect;

// Fans one Connect record out to every registered audit sink. A failing sink is logged and
// skipped; it must never break a capability call.
internal sealed class CompositeConnectSink : IConnectAuditSink
{
    private readonly IReadOnlyList<IConnectAuditSink> _sinks;
    private readonly ILogger<CompositeConnectSink> _logger;

    public CompositeConnectSink(IReadOnlyList<IConnectAuditSink> sinks, ILogger<CompositeConnectSink> logger)
    {
        _sinks = sinks;
        _logger = logger;
    }

    public void Record(string capability, RiskClass risk, string outcome, TimeSpan duration, CapabilityContext context)
    {
        // Sinks run in list order; a sink that throws is logged and skipped, and the sinks after
        // it still get the record.
        foreach (var sink in _sinks)
        {
            try
            {
                sink.Record(capability, risk, outcome, duration, context);
            }
            catch (Exception ex)
            {
                // The exception is swallowed here so that an audit failure never reaches the
                // capability call that raised the record.
                _logger.LogWarning(ex, "A Connect record sink failed and was skipped");
            }
        }
    }
}
