/*
 * Turns a feedback draft into an in-memory set of named JSON and text files that the user can
 * review before anything is shared. BuildAsync decides from the request mode and the draft's
 * consent whether provider output and the log excerpt are included, and collects provider
 * contributions in order when they are. It passes the raw diagnostics to the sanitizer and cleans
 * the report's free-text fields one by one, then merges both sets of redaction counts. It
 * serializes each piece into a file and writes a README last, which describes the files already
 * built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace FenneRia.Services.Feedback;

/// <summary>
/// Builds a complete, sanitized diagnostic bundle from a draft *before* any upload
/// happens. Every free-text field is sanitized, and the resulting files are exactly
/// what a user can review before anything is shared.
/// </summary>
public sealed partial class DiagnosticBundleBuilder
{
    /// <summary>
    /// Shared by every file Json writes: indented camelCase output, with null properties left out,
    /// so optional fields set to null simply do not appear.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Copied once in the constructor, so later changes to the caller's sequence do not affect
    /// collection; providers run in this order.
    /// </summary>
    private readonly IReadOnlyList<IDiagnosticContextProvider> _providers;
    private readonly IPrivacySanitizer _sanitizer;

    public DiagnosticBundleBuilder(
        IEnumerable<IDiagnosticContextProvider> providers,
        IPrivacySanitizer sanitizer)
    {
        ArgumentNullException.ThrowIfNull(providers);
        // The collection expression enumerates the sequence once into a new list, so a lazy query
        // is not re-run on each build.
        _providers = [.. providers];
        _sanitizer = sanitizer ?? throw new ArgumentNullException(nameof(sanitizer));
    }

    public async ValueTask<BuiltDiagnosticBundle> BuildAsync(
        DiagnosticBundleRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        FeedbackDraft draft = request.Draft;
        // A fresh policy is built for each call and carries only the requested strictness.
        SanitizationPolicy policy = PolicyFor(request.Strictness);
        // Minimal skips provider collection, the log excerpt and every diagnostics file; a listing
        // follows the draft's consent, as the report it lists would; all other modes include them.
        bool includeDiagnostics = request.Mode != DiagnosticBundleMode.Minimal
            && (request.Mode != DiagnosticBundleMode.ListingOnly || request.Draft.Consent.IncludeDiagnostics);

        // Without diagnostics no provider is called at all, so providers never see a Minimal
        // request, or a ListingOnly request without consent.
        IReadOnlyList<DiagnosticContextContribution> contributions = includeDiagnostics
            ? await CollectContributionsAsync(request, cancellationToken).ConfigureAwait(false)
            : [];

        // The log excerpt is dropped before sanitization rather than after, so a skipped excerpt
        // never reaches the sanitizer.
        string? rawLog = includeDiagnostics ? request.RawRecentLogExcerpt : null;
        // request.Crash is passed regardless of mode, so a crash summary can appear even when
        // other diagnostics are excluded.
        var rawDiagnostics = new DiagnosticBundle
        {
            LocalReportId = draft.LocalReportId,
            Mode = request.Mode,
            Product = draft.Product,
            Contributions = contributions,
            Crash = request.Crash,
            RawRecentLogExcerpt = rawLog,
        };

        SanitizedDiagnosticBundle sanitized = await _sanitizer
            .SanitizeBundleAsync(rawDiagnostics, policy, cancellationToken)
            .ConfigureAwait(false);

        (FeedbackReportPayload sanitizedReport, IReadOnlyDictionary<string, int> reportCounts) =
            SanitizeReport(draft, policy);

        // Bundle counts and report counts are summed per category, for example {email: 2} and
        // {email: 1, url: 3} give {email: 3, url: 3}.
        IReadOnlyDictionary<string, int> mergedCounts = MergeCounts(
            sanitized.RedactionCountsByCategory, reportCounts);

        var files = new List<DiagnosticBundleFile>
        {
            Json("feedback-report.json", sanitizedReport),
            Json("product-context.json", sanitized.Product),
        };

        if (includeDiagnostics)
        {
            files.Add(Json("sanitized-diagnostics.json", BuildDiagnosticsPayload(sanitized, request.Strictness)));
            // Whenever diagnostics are included, the log file is written even if there was no
            // excerpt; it is then empty rather than absent.
            files.Add(Text("sanitized-recent-log.txt", sanitized.SanitizedRecentLogExcerpt ?? string.Empty));

            // A job summary is added only when the request names a provider and that provider
            // contributed at least one value.
            IReadOnlyDictionary<string, string>? jobSummary = SelectJobSummary(sanitized, request.JobSummaryProviderId);
            if (jobSummary is not null)
            {
                files.Add(Json("job-summary.json", jobSummary));
            }
        }

        bool hasCrash = sanitized.Crash is not null;
        if (hasCrash)
        {
            // The null check on the line above makes the null-forgiving operator here hold.
            files.Add(Json("exception-summary.json", sanitized.Crash!));
        }

        // The README must be built last: it lists the files already added, and then adds its own
        // entry separately, so it is never listed twice.
        files.Add(Text("README.txt", BuildReadme(request, files, mergedCounts)));

        return new BuiltDiagnosticBundle
        {
            LocalReportId = draft.LocalReportId,
            ProductKey = draft.Product.ProductKey,
            Mode = request.Mode,
            Files = files,
            HasDiagnostics = includeDiagnostics || hasCrash,
            RedactionCountsByCategory = mergedCounts,
        };
    }

    // -------------------------------------------------------------------
    // collection / sanitization
    // -------------------------------------------------------------------

    private async ValueTask<IReadOnlyList<DiagnosticContextContribution>> CollectContributionsAsync(
        DiagnosticBundleRequest request,
        CancellationToken cancellationToken)
    {
        // With no providers registered, no collection context is built.
        if (_providers.Count == 0)
        {
            return [];
        }

        var context = new DiagnosticCollectionContext
        {
            LocalReportId = request.Draft.LocalReportId,
            Mode = request.Mode,
            Strictness = request.Strictness,
            FeatureArea = request.Draft.FeatureArea,
            CorrelationId = request.Draft.Product.CorrelationId,
        };

        var contributions = new List<DiagnosticContextContribution>(_providers.Count);
        foreach (IDiagnosticContextProvider provider in _providers)
        {
            // Cancellation is checked before each provider, and providers run one at a time, so a
            // cancelled build stops between providers.
            cancellationToken.ThrowIfCancellationRequested();

            DiagnosticContextContribution? contribution = await provider
                .CollectAsync(context, cancellationToken)
                .ConfigureAwait(false);

            // A provider returning null contributes nothing; the others are still kept.
            if (contribution is not null)
            {
                contributions.Add(contribution);
            }
        }

        return contributions;
    }

    /// <summary>
    /// Returns the sanitized report together with the redaction counts collected from its text
    /// fields only; the bundle's own counts come from SanitizeBundleAsync.
    /// </summary>
    private (FeedbackReportPayload Report, IReadOnlyDictionary<string, int> Counts) SanitizeReport(
        FeedbackDraft draft,
        SanitizationPolicy policy)
    {
        var counts = new Dictionary<string, int>();

        FeedbackReportPayload payload = new()
        {
            LocalReportId = draft.LocalReportId,
            Type = draft.Type,
            Severity = draft.Severity,
            Title = Sanitize(draft.Title, policy, counts),
            Description = Sanitize(draft.Description, policy, counts),
            FeatureArea = draft.FeatureArea,
            UserProvidedReproSteps = string.IsNullOrEmpty(draft.UserProvidedReproSteps)
                ? null
                : Sanitize(draft.UserProvidedReproSteps, policy, counts),
            ExpectedBehavior = string.IsNullOrEmpty(draft.ExpectedBehavior)
                ? null
                : Sanitize(draft.ExpectedBehavior, policy, counts),
            ActualBehavior = string.IsNullOrEmpty(draft.ActualBehavior)
                ? null
                : Sanitize(draft.ActualBehavior, policy, counts),
            Tags = draft.Tags,
        };

        return (payload, counts);
    }

    /// <summary>
    /// Flattens every contribution into two maps keyed as providerId.key, for example provider
    /// "net" with key "latency" gives "net.latency".
    /// </summary>
    private static DiagnosticsPayload BuildDiagnosticsPayload(
        SanitizedDiagnosticBundle bundle,
        SanitizationStrictness strictness)
    {
        var summary = new Dictionary<string, string>(StringComparer.Ordinal);
        var textSections = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (DiagnosticContextContribution contribution in bundle.Contributions)
        {
            foreach ((string key, string value) in contribution.Values)
            {
                // When two contributions produce the same combined key, the one processed later
                // overwrites the earlier value.
                summary[$"{contribution.ProviderId}.{key}"] = value;
            }

            foreach ((string key, string value) in contribution.TextSections)
            {
                textSections[$"{contribution.ProviderId}.{key}"] = value;
            }
        }

        return new DiagnosticsPayload
        {
            SanitizationStrictness = strictness,
            Summary = summary,
            TextSections = textSections.Count > 0 ? textSections : null,
        };
    }

    private static IReadOnlyDictionary<string, string>? SelectJobSummary(
        SanitizedDiagnosticBundle bundle,
        string? jobSummaryProviderId)
    {
        // A null or empty id means no job summary was requested.
        if (string.IsNullOrEmpty(jobSummaryProviderId))
        {
            return null;
        }

        foreach (DiagnosticContextContribution contribution in bundle.Contributions)
        {
            // Only the first contribution whose id matches exactly, with case significant, is
            // used; a later one with the same id is never looked at.
            if (string.Equals(contribution.ProviderId, jobSummaryProviderId, StringComparison.Ordinal))
            {
                // A matching provider with no values yields no file, which is the same result as a
                // missing provider.
                return contribution.Values.Count > 0 ? contribution.Values : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Writes a plain-text guide: header facts from the draft, one line per file already built,
    /// privacy notes, a Minimal-mode note, and the redaction totals.
    /// </summary>
    private static string BuildReadme(
        DiagnosticBundleRequest request,
        IReadOnlyList<DiagnosticBundleFile> files,
        IReadOnlyDictionary<string, int> redactionCounts)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Mimetix Feedback — Local Diagnostics Bundle");
        builder.AppendLine("==========================================");
        builder.AppendLine();
        builder.AppendLine($"Report id : {request.Draft.LocalReportId}");
        builder.AppendLine($"Product   : {request.Draft.Product.ProductName} ({request.Draft.Product.ProductKey})");
        builder.AppendLine($"Version   : {request.Draft.Product.ProductVersion} ({request.Draft.Product.BuildChannel})");
        builder.AppendLine($"Mode      : {request.Mode}");
        builder.AppendLine();
        builder.AppendLine("This bundle was generated on your device so you can review exactly what would be");
        builder.AppendLine("shared before anything is sent. It contains JSON and text files only.");
        builder.AppendLine();
        builder.AppendLine("Contents");
        builder.AppendLine("--------");
        foreach (DiagnosticBundleFile file in files)
        {
            // Descriptions come from DescribeFile by name, so a new file name needs a matching
            // case there or it shows the generic text.
            builder.AppendLine($"  {file.Name} — {DescribeFile(file.Name)}");
        }

        builder.AppendLine("  README.txt — this file.");
        builder.AppendLine();
        builder.AppendLine("Privacy");
        builder.AppendLine("-------");
        builder.AppendLine("Every free-text field above was passed through the privacy sanitizer before it was");
        builder.AppendLine("written. Sensitive values (emails, URLs, file paths, tenant/SharePoint names, tokens,");
        builder.AppendLine("keys, and connection strings) are replaced with [REDACTED_*] markers.");
        builder.AppendLine();

        if (request.Mode == DiagnosticBundleMode.Minimal)
        {
            builder.AppendLine("Mode is Minimal: no diagnostic-provider output and no log excerpt are included —");
            builder.AppendLine("only your report text and non-identifying product/environment facts.");
            builder.AppendLine();
        }

        // An empty merged map means neither the sanitizer nor report sanitization recorded any
        // redaction.
        if (redactionCounts.Count == 0)
        {
            builder.AppendLine("Redactions applied: none.");
        }
        else
        {
            builder.AppendLine("Redactions applied by category:");
            // Categories are sorted by ordinal key so the README text is the same from run to run
            // regardless of dictionary order.
            foreach (KeyValuePair<string, int> pair in redactionCounts.OrderBy(
                p => p.Key, StringComparer.Ordinal))
            {
                builder.AppendLine($"  {pair.Key}: {pair.Value}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Maps each known bundle file name to its README description; any other name falls to the
    /// generic description.
    /// </summary>
    private static string DescribeFile(string name) => name switch
    {
        "feedback-report.json" => "your report (title, description, steps) after sanitization.",
        "product-context.json" => "non-identifying product/version/OS/environment facts.",
        "sanitized-diagnostics.json" => "sanitized diagnostic-provider facts and log summary.",
        "sanitized-recent-log.txt" => "a sanitized excerpt of recent application logs.",
        "job-summary.json" => "a sanitized summary of recent job activity.",
        "exception-summary.json" => "a sanitized summary of the captured exception.",
        _ => "bundle content.",
    };

    private static SanitizationPolicy PolicyFor(SanitizationStrictness strictness) => new()
    {
        Strictness = strictness,
    };

    /// <summary>
    /// Produces the file content by serializing value with the shared options.
    /// </summary>
    private static DiagnosticBundleFile Json<T>(string name, T value) => new()
    {
        Name = name,
        Content = JsonSerializer.Serialize(value, JsonOptions),
    };

    private static DiagnosticBundleFile Text(string name, string content) => new()
    {
        Name = name,
        Content = content,
    };

    private static IReadOnlyDictionary<string, int> MergeCounts(
        IReadOnlyDictionary<string, int> first,
        IReadOnlyDictionary<string, int> second)
    {
        // The capacity is only a sizing hint; shared keys mean the merged map can end up smaller.
        var merged = new Dictionary<string, int>(first.Count + second.Count);
        Accumulate(merged, first);
        Accumulate(merged, second);
        return merged;
    }

    private static void Accumulate(Dictionary<string, int> target, IReadOnlyDictionary<string, int> delta)
    {
        foreach (KeyValuePair<string, int> pair in delta)
        {
            // Adds to an existing category count or starts it at the delta's value, so merging is
            // order-independent for the totals.
            target[pair.Key] = target.TryGetValue(pair.Key, out int current)
                ? current + pair.Value
                : pair.Value;
        }
    }

    /// <summary>
    /// Runs one text field through the sanitizer and adds that field's redaction counts into the
    /// shared counts map for the report.
    /// </summary>
    private string Sanitize(
        string value,
        SanitizationPolicy policy,
        Dictionary<string, int> counts)
    {
        // Null or empty input skips the sanitizer and leaves counts untouched; null comes back as
        // an empty string.
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        SanitizationResult result = _sanitizer.SanitizeText(value, policy);
        Accumulate(counts, result.RedactionCountsByCategory);
        return result.SanitizedText;
    }
}
