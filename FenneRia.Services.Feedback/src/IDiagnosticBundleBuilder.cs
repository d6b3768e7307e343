/*
 * Contract for asynchronously building a diagnostic bundle from a request, with cancellation.
 */
namespace FenneRia.Services.Feedback;

public interface IDiagnosticBundleBuilder
{
    ValueTask<BuiltDiagnosticBundle> BuildAsync(DiagnosticBundleRequest request, CancellationToken cancellationToken);
}
