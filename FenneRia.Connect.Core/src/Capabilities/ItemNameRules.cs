namespace FenneRia.Connect.Core.Capabilities;

/// <summary>
/// The names SharePoint and OneDrive refuse for a file or folder. Checked before any request, so a
/// name the service would reject fails with the reason instead of a remote error.
/// </summary>
internal static class ItemNameRules
{
    /// <summary>The longest name, in characters, a library accepts for one file or folder.</summary>
    public const int MaxNameLength = 255;

    private static readonly char[] InvalidCharacters = ['"', '*', ':', '<', '>', '?', '/', '\\', '|'];

    private static readonly HashSet<string> ReservedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".lock", "CON", "PRN", "AUX", "NUL", "desktop.ini",
        "COM0", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT0", "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
    };

    /// <summary>
    /// Why the name cannot be used, or <see langword="null"/> when a library accepts it. A device name
    /// such as CON is refused with or without an extension.
    /// </summary>
    public static string? Describe(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "A name is required.";
        }

        if (name.Length > MaxNameLength)
        {
            return $"A name may be at most {MaxNameLength} characters.";
        }

        if (name.IndexOfAny(InvalidCharacters) >= 0)
        {
            return "A name cannot contain any of these characters: \" * : < > ? / \\ |";
        }

        if (name[0] == ' ' || name[^1] == ' ')
        {
            return "A name cannot start or end with a space.";
        }

        if (name[^1] == '.')
        {
            return "A name cannot end with a period.";
        }

        var dot = name.IndexOf('.');
        if (ReservedNames.Contains(name) || (dot > 0 && ReservedNames.Contains(name[..dot])))
        {
            return $"\"{name}\" is a reserved name in SharePoint and OneDrive.";
        }

        if (name.Contains("_vti_", StringComparison.OrdinalIgnoreCase))
        {
            return "A name cannot contain \"_vti_\".";
        }

        return null;
    }
}
