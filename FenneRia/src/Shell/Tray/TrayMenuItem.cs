namespace FenneRia.Shell.Tray;

/// <summary>One entry in the tray icon's menu; <see cref="Invoke"/> is null for separators and plain labels.</summary>
public sealed record TrayMenuItem
{
    private TrayMenuItem(string text, Action? invoke, bool isSeparator)
    {
        Text        = text;
        Invoke      = invoke;
        IsSeparator = isSeparator;
    }

    public string Text { get; }

    public Action? Invoke { get; }

    public bool IsSeparator { get; }

    /// <summary>
    /// Only Command sets Invoke, so only these entries become clickable menu commands.
    /// </summary>
    public static TrayMenuItem Command(string text, Action invoke) => new(text, invoke, false);

    /// <summary>
    /// A label has no action and is shown disabled.
    /// </summary>
    public static TrayMenuItem Label(string text) => new(text, null, false);

    /// <summary>
    /// Text is empty because separators are drawn without a caption.
    /// </summary>
    public static TrayMenuItem Separator() => new(string.Empty, null, true);
}
