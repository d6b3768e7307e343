/*
 * Stores the close-box preference as the installation setting windowCloseBehavior, written as the
 * text background or exit and read back through Parse.
 */
using FenneRia.Services.Services.Settings;

namespace FenneRia.Shell;

/// <summary>
/// Reads and writes the installation-scoped preference for the native close box through the settings service.
/// </summary>
public sealed class WindowCloseBehaviorProvider : IWindowCloseBehaviorProvider
{
    public const WindowCloseBehavior Default = WindowCloseBehavior.Background;

    private const string BackgroundValue = "background";
    private const string ExitValue = "exit";

    private readonly ISettingsService _settings;

    public WindowCloseBehaviorProvider(ISettingsService settings) => _settings = settings;

    public WindowCloseBehavior Current => Parse(_settings.GetInstallation("windowCloseBehavior"));

    public void Set(WindowCloseBehavior behavior) => _settings.SetInstallation("windowCloseBehavior", Format(behavior));

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Exit " reads as Exit; null, empty or
    /// unknown text falls back to Default, which is Background.
    /// </summary>
    internal static WindowCloseBehavior Parse(string? stored) => stored?.Trim().ToLowerInvariant() switch
    {
        BackgroundValue => WindowCloseBehavior.Background,
        ExitValue       => WindowCloseBehavior.Exit,
        _               => Default,
    };

    /// <summary>
    /// Any value other than Background is written as exit.
    /// </summary>
    internal static string Format(WindowCloseBehavior behavior) => behavior == WindowCloseBehavior.Background ? BackgroundValue : ExitValue;
}
