namespace FenneRia.Services.Feedback;

/// <summary>
/// Supplies one named share of a diagnostics bundle; the bundle builder runs every registered
/// provider in order.
/// </summary>
public interface IDiagnosticContextProvider
{
    string ProviderId { get; }

    ValueTask<DiagnosticContextContribution> CollectAsync(
        DiagnosticCollectionContext context,
        CancellationToken cancellationToken);
}
