/*
 * Builds the product-feedback context for the file manager. Product key, name, version and build
 * channel come from the configured FeedbackOptions, OS and runtime text come from
 * RuntimeInformation, and the installation id comes from the injected provider.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using FenneRia.Services;
using FenneRia.Services.Feedback;
using FenneRia.Services.Services.Licensing;

namespace FenneRia.Services;

/// <summary>The named product-feedback product for the distributed file manager.</summary>
public sealed class FileManagerProductContextProvider(
    IOptions<FeedbackOptions> options,
    IInstallationIdProvider installationIdProvider) : IProductFeedbackContextProvider
{
    public const string FileManagerProductKey = "fenneria-file-manager";

    private readonly IOptions<FeedbackOptions> _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly IInstallationIdProvider _installationIdProvider = installationIdProvider ?? throw new ArgumentNullException(nameof(installationIdProvider));

    public ValueTask<ProductFeedbackContext> GetContextAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once, before any work. The rest runs synchronously, so the
        // returned ValueTask is already complete.
        cancellationToken.ThrowIfCancellationRequested();

        // The options are read on each call, not captured in the constructor.
        var settings = _options.Value;
        var context = new ProductFeedbackContext
        {
            ProductKey = settings.ProductKey,
            ProductName = settings.ProductName,
            ProductVersion = settings.ProductVersion,
            BuildChannel = settings.BuildChannel,
            OsDescription = RuntimeInformation.OSDescription,
            RuntimeDescription = RuntimeInformation.FrameworkDescription,
            InstallationId = _installationIdProvider.GetOrCreate(),
        };
        return ValueTask.FromResult(context);
    }
}
