using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Opens a URL in the user's default browser via the shell. The launch path a few
/// consumers share is <see cref="IExternalUrlLauncher"/>; the concrete shell-open is
/// here (services layer), not in individual consumers.
/// </summary>
public sealed class ExternalUrlLauncher : IExternalUrlLauncher
{
    private readonly ILogger<ExternalUrlLauncher> _logger;

    public ExternalUrlLauncher(ILogger<ExternalUrlLauncher> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// True only for absolute http(s) URLs — the schemes a browser launch should
    /// ever be handed. Everything else is rejected before it reaches the shell.
    /// </summary>
    internal static bool IsLaunchableUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
    }

    public bool Open(string url)
    {
        // The scheme guard applies — UseShellExecute hands the URL to the OS, so a caller
        // requesting file:/// or a custom protocol handler must not reach the shell.
        if (!IsLaunchableUrl(url))
        {
            _logger.LogWarning("ExternalUrlLauncher rejected non-http(s) URL");
            return false;
        }

        try
        {
            // If this returns true, the shell accepted the launch. It does not prove the page
            // loaded.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            // Shell-open can legitimately fail (no association, headless session) — log and
            // report rather than throw.
            _logger.LogError(ex, "Failed to open URL in default browser");
            return false;
        }
    }
}
