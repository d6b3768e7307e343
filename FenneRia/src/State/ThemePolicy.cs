namespace FenneRia.State;

/// <summary>
/// Product policy for the client theme. Night mode is the only supported
/// theme; any persisted value is ignored.
/// </summary>
public static class ThemePolicy
{
    public const string DarkTheme = "dark";

    /// <summary>
    /// User-facing theme choices are intentionally disabled.
    /// </summary>
    public static bool ThemeSelectionEnabled => false;

    /// <summary>Resolves the effective theme from persisted intent.</summary>
    public static string Resolve(string? persistedTheme)
    {
        // While selection is disabled, every persisted value, including a valid one, resolves to
        // dark.
        if (!ThemeSelectionEnabled)
            return DarkTheme;

        // Blank or whitespace input falls back to dark; any other value is returned without
        // checking it.
        return string.IsNullOrWhiteSpace(persistedTheme)
            ? DarkTheme
            : persistedTheme;
    }
}
