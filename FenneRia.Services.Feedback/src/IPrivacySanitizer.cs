namespace FenneRia.Services.Feedback;

/// <summary>
/// Redacts personal and tenant data (e-mail addresses, URLs, file paths, tenant names, tokens)
/// from text before it is shown for review, saved or sent.
/// </summary>
public interface IPrivacySanitizer
{
    SanitizationResult SanitizeText(string text, SanitizationPolicy policy);

    ValueTask<SanitizedDiagnosticBundle> SanitizeBundleAsync(
        DiagnosticBundle bundle,
        SanitizationPolicy policy,
        CancellationToken cancellationToken);
}
