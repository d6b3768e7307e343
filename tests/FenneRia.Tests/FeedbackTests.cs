using System.IO.Compression;
using System.Net;
using System.Text;
using FenneRia.Feedback.Common;
using FenneRia.Services.Feedback;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenneRia.Tests;

public sealed class FeedbackTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("fenneria-feedback-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>The feedback services as Program joins them; a handler stands for the backend.</summary>
    private ServiceProvider Services(HttpMessageHandler? backend = null)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddFenneRiaFeedback(o =>
        {
            o.ProductKey = "fenneria-file-manager";
            o.ProductName = "FenneRia File Manager";
            o.ProductVersion = "1.2.3";
            o.PendingReportsDirectory = Path.Combine(_root, "pending-reports");
            o.ApiBaseUri = backend is null ? null : new Uri("http://localhost:7071");
            o.ProductApiKey = "product-api-key";
        });
        services.AddSingleton<IProductFeedbackContextProvider, TestProduct>();
        if (backend is not null)
        {
            services.AddHttpClient<IFeedbackBackendClient, FeedbackBackendClient>(http => http.Timeout = TimeSpan.FromSeconds(30))
                .RemoveAllLoggers()
                .ConfigurePrimaryHttpMessageHandler(() => backend);
        }

        return services.BuildServiceProvider();
    }

    private static async Task<FeedbackDraft> Draft(ServiceProvider services, bool diagnostics) =>
        await services.GetRequiredService<IFeedbackService>().CreateDraftAsync(new FeedbackDraftRequest
        {
            Type = FeedbackReportType.Issue,
            Title = "Upload failed for alice@contoso.com",
            Description = "It stopped at 40%.",
            Consent = new FeedbackConsent { UserReviewedPayload = true, IncludeDiagnostics = diagnostics },
        }, default);

    [Fact]
    public async Task Bundle_SanitizesEmailUserPathAndBearerTokenFromTheLogExcerpt()
    {
        using var services = Services();
        var bundle = await services.GetRequiredService<IDiagnosticBundleBuilder>().BuildAsync(new DiagnosticBundleRequest
        {
            Draft = await Draft(services, diagnostics: true),
            Mode = DiagnosticBundleMode.Standard,
            RawRecentLogExcerpt = "[Warning] bob@contoso.com: /home/bob/Documents/q3.xlsx and C:\\Users\\bob\\q4.xlsx failed; Authorization: Bearer eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2ln",
        }, default);

        var all = string.Join("\n", bundle.Files.Select(f => f.Content));
        Assert.DoesNotContain("bob", all);
        Assert.DoesNotContain("alice", all);
        Assert.DoesNotContain("eyJ", all);
        Assert.Contains("Bearer [REDACTED_TOKEN]", bundle.Files.Single(f => f.Name == "sanitized-recent-log.txt").Content);
        Assert.Equal(2, bundle.RedactionCountsByCategory["Email"]);
        Assert.Equal(2, bundle.RedactionCountsByCategory["Path"]);
    }

    [Fact]
    public async Task ReviewPreview_ListsTheSanitizedLogOnlyWithDiagnosticsConsent_AndTheScreenshot()
    {
        using var services = Services();
        var builder = services.GetRequiredService<IDiagnosticBundleBuilder>();
        var screenshot = new FeedbackAttachmentDraft
        {
            LocalAttachmentId = "s1", Kind = FeedbackAttachmentKind.Screenshot, FileName = "shot.png", ContentType = "image/png",
            SizeBytes = 1000, OpenReadAsync = _ => ValueTask.FromResult(Stream.Null),
        };
        async Task<(BuiltDiagnosticBundle Bundle, FeedbackPreview Preview)> Listing(bool diagnostics)
        {
            var bundle = await builder.BuildAsync(new DiagnosticBundleRequest
            {
                Draft = await Draft(services, diagnostics),
                Mode = DiagnosticBundleMode.ListingOnly,
                RawRecentLogExcerpt = "[Error] upload for bob@contoso.com failed",
            }, default);
            return (bundle, bundle.ToPreview([screenshot]));
        }

        var (bundle, preview) = await Listing(diagnostics: true);
        var log = preview.Entries.Single(e => e.ContentKind == FeedbackPreviewContentKind.LogExcerpt);
        string logText = bundle.Files.Single(f => f.Name == log.Name).Content;
        Assert.DoesNotContain("bob@", logText);
        Assert.Equal(Encoding.UTF8.GetByteCount(logText), log.SizeBytes);
        Assert.Equal(2, preview.RedactionCountsByCategory["Email"]);
        Assert.Equal(("shot.png", FeedbackPreviewContentKind.Attachment), (preview.Entries[^1].Name, preview.Entries[^1].ContentKind));
        Assert.Equal(preview.Entries.Sum(e => e.SizeBytes), preview.TotalSizeBytes);

        var (_, withoutConsent) = await Listing(diagnostics: false);
        Assert.DoesNotContain(withoutConsent.Entries, e => e.ContentKind is FeedbackPreviewContentKind.LogExcerpt or FeedbackPreviewContentKind.Diagnostics);
    }

    [Fact]
    public async Task WithoutBackend_SubmitIsRefusedAndSaveLocallyWritesWhereTheWriterPutsIt()
    {
        using var services = Services();
        var feedback = services.GetRequiredService<IFeedbackService>();
        string folder = Path.Combine(_root, "saved-reports");

        var withDiagnostics = await Draft(services, diagnostics: true);
        var sent = await feedback.SubmitAsync(withDiagnostics, default);
        Assert.Equal((FeedbackSubmitOutcome.Refused, FeedbackRefusalReason.NoDestinationConfigured), (sent.Outcome, sent.RefusalReason));

        var zip = await feedback.SaveLocallyAsync(withDiagnostics, folder, default);
        Assert.True(zip.Success);
        Assert.Equal(folder, Path.GetDirectoryName(zip.FilePath));
        Assert.EndsWith($"-fenneria-file-manager-{withDiagnostics.LocalReportId}.zip", zip.FilePath);
        using (var archive = ZipFile.OpenRead(zip.FilePath!))
        {
            Assert.Contains(archive.Entries, e => e.Name == "sanitized-recent-log.txt");
        }

        var reportOnly = await feedback.SaveLocallyAsync(await Draft(services, diagnostics: false), folder, default);
        Assert.Equal(Path.Combine(folder, "feedback-report.json"), reportOnly.FilePath);
        Assert.Contains("[REDACTED_EMAIL]", File.ReadAllText(reportOnly.FilePath!));
    }

    [Fact]
    public async Task Submit_CreatesReportThenUploadsAndCompletesTheBundleWithProductHeaders()
    {
        var backend = new Backend(request => (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/api/feedback/reports") => Json("""{"reportId":"r1","status":"Received"}"""),
            ("POST", "/api/feedback/reports/r1/attachments") =>
                Json("""{"attachmentId":"a1","uploadUri":"http://localhost:7071/blob/a1","blobName":"a1"}"""),
            ("PUT", "/blob/a1") => new HttpResponseMessage(HttpStatusCode.Created),
            ("POST", "/api/feedback/reports/r1/attachments/a1/complete") => Json("""{"attachmentId":"a1","status":"Uploaded"}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        using var services = Services(backend);
        var draft = await Draft(services, diagnostics: true);

        var result = await services.GetRequiredService<IFeedbackService>().SubmitAsync(draft, default);

        Assert.Equal((FeedbackSubmitOutcome.Accepted, "r1"), (result.Outcome, result.RemoteReportId));
        Assert.Equal(
            ["POST /api/feedback/reports", "POST /api/feedback/reports/r1/attachments", "PUT /blob/a1", "POST /api/feedback/reports/r1/attachments/a1/complete"],
            backend.Seen.Select(s => s.Call));
        var create = backend.Seen[0];
        Assert.Equal("product-api-key", create.Headers[FeedbackApiHeaders.ProductKey]);
        Assert.Equal("1.2.3", create.Headers[FeedbackApiHeaders.ClientVersion]);
        Assert.Equal("install-1", create.Headers[FeedbackApiHeaders.InstallationId]);
        Assert.Equal(draft.LocalReportId, create.Headers[FeedbackApiHeaders.RequestId]);
        Assert.DoesNotContain("alice@", create.Body);
        Assert.False(backend.Seen[2].Headers.ContainsKey(FeedbackApiHeaders.ProductKey));
        Assert.StartsWith("PK", backend.Seen[2].Body);
    }

    [Fact]
    public async Task BackendErrorAnswer_BecomesItsErrorCode_AndSubmitIsRefusedWithoutThrowing()
    {
        var backend = new Backend(_ => new HttpResponseMessage(HttpStatusCode.TooManyRequests)
        {
            Content = new StringContent("""{"error":{"code":"RateLimited","message":"Slow down"}}""", Encoding.UTF8, "application/json"),
        });
        using var services = Services(backend);

        var error = await Assert.ThrowsAsync<FeedbackBackendException>(() => services.GetRequiredService<IFeedbackBackendClient>()
            .CompleteAttachmentAsync("r1", "a1", new CompleteAttachmentRequest { ProductKey = "k", SizeBytes = 1 }, default).AsTask());
        Assert.Equal(FeedbackErrorCode.RateLimited, error.ErrorCode);

        var result = await services.GetRequiredService<IFeedbackService>().SubmitAsync(await Draft(services, diagnostics: false), default);
        Assert.Equal(FeedbackSubmitOutcome.Refused, result.Outcome);
    }

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class Backend(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(string Call, Dictionary<string, string> Headers, string Body)> Seen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string body = request.Content is null ? "" : Encoding.Latin1.GetString(await request.Content.ReadAsByteArrayAsync(cancellationToken));
            Seen.Add(($"{request.Method} {request.RequestUri!.AbsolutePath}", request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value)), body));
            return answer(request);
        }
    }

    private sealed class TestProduct : IProductFeedbackContextProvider
    {
        public ValueTask<ProductFeedbackContext> GetContextAsync(CancellationToken cancellationToken) => ValueTask.FromResult(new ProductFeedbackContext
        {
            ProductKey = "fenneria-file-manager",
            ProductName = "FenneRia File Manager",
            ProductVersion = "1.2.3",
            BuildChannel = "stable",
            OsDescription = "Linux",
            RuntimeDescription = ".NET",
            InstallationId = "install-1",
        });
    }
}
