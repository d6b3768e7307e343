using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Async;
using FenneRia.Services.Services.Observability;

namespace FenneRia.Components.Common;

/// <summary>
/// The application-wide render crash seam: wraps the routed content so a render exception —
/// the path the .NET global-exception handler can never see — is reported through
/// <see cref="ICrashReportService.RecordCrash"/> before the base error handling runs.
/// <para>
/// The report carries the exception type, message, stack trace and the current route.
/// Capture can never break recovery: any bridge hiccup is swallowed and the base handler
/// still runs.
/// </para>
/// </summary>
public sealed class RenderCrashBoundary : ErrorBoundary
{
    [Inject] private ICrashReportService CrashReports { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    protected override async Task OnErrorAsync(Exception exception)
    {
        // Any bridge/observability hiccup is swallowed so it can never break the recovery path.
        try
        {
            // The route is described inside the try, so a navigation failure is swallowed with the
            // rest.
            var context = DescribeRoute();
            await CrashReports.CallAsync(reports => reports.RecordCrash(
                "blazor-render",
                exception.GetType().FullName,
                exception.Message,
                exception.StackTrace,
                context));
        }
        catch
        {
        }

        // The base handler always runs after the report attempt, whether reporting succeeded or
        // threw.
        await base.OnErrorAsync(exception);
    }

    /// <summary>Route context: the path relative to the base URI, or the full URI if that fails.</summary>
    private string DescribeRoute()
    {
        try
        {
            // ToBaseRelativePath throws when the URI is outside the base URI; the catch then falls
            // back to the absolute URI.
            var relative = Navigation.ToBaseRelativePath(Navigation.Uri);
            return $"route: /{relative}";
        }
        catch
        {
            return $"route: {Navigation.Uri}";
        }
    }
}
