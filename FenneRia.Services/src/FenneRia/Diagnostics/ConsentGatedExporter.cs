using OpenTelemetry;
using ExportResult = OpenTelemetry.ExportResult;

namespace FenneRia.Diagnostics;

// Drops a batch without delivering it when telemetry consent is off. A dropped batch
// returns Success so the SDK treats it as handled rather than re-queuing.
internal sealed class ConsentGatedExporter<T> : BaseExporter<T> where T : class
{
    private readonly BaseExporter<T> _inner;
    private readonly TelemetryConsent _consent;

    public ConsentGatedExporter(BaseExporter<T> inner, TelemetryConsent consent)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
    }

    public override ExportResult Export(in Batch<T> batch)
    {
        // Consent is checked for every batch, so a grant or revoke applies to the next export
        // without rebuilding the pipeline.
        if (!_consent.IsGranted)
            return ExportResult.Success;
        return _inner.Export(batch);
    }

    /// <summary>
    /// Shutdown and disposal are forwarded whatever the consent state, so the wrapped exporter
    /// still flushes and releases.
    /// </summary>
    protected override bool OnShutdown(int timeoutMilliseconds)
    {
        return _inner.Shutdown(timeoutMilliseconds);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
