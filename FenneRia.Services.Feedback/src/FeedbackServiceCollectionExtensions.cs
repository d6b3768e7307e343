using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace FenneRia.Services.Feedback;

public static class FeedbackServiceCollectionExtensions
{
    /// <summary>
    /// Registers the feedback service, the bundle builder, the privacy sanitizer and the local save
    /// writer. The backend client defaults to <see cref="DisabledFeedbackBackendClient"/>; a later
    /// <c>AddHttpClient&lt;IFeedbackBackendClient, FeedbackBackendClient&gt;</c> takes its place.
    /// The host registers <see cref="IProductFeedbackContextProvider"/> and any
    /// <see cref="IDiagnosticContextProvider"/>s.
    /// </summary>
    public static IServiceCollection AddFenneRiaFeedback(this IServiceCollection services, Action<FeedbackOptions> configure)
    {
        services.AddOptions<FeedbackOptions>().Configure(configure);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<FeedbackOptions>, FeedbackOptionsValidator>());
        services.TryAddSingleton<IPrivacySanitizer, PrivacySanitizer>();
        services.TryAddSingleton<IDiagnosticBundleBuilder, DiagnosticBundleBuilder>();
        services.TryAddSingleton<FeedbackSaveWriter>();
        services.TryAddSingleton<IFeedbackBackendClient, DisabledFeedbackBackendClient>();
        services.TryAddSingleton<IFeedbackService, FeedbackService>();
        return services;
    }
}
