namespace FenneRia.Models;

/// <summary>How the explorer opens a file.</summary>
public enum ExplorerFileOpenMethod
{
    /// <summary>In the browser.</summary>
    Web = 0,

    /// <summary>With a local application.</summary>
    Local = 1,

    /// <summary>With a local application (settings page name).</summary>
    Application = Local,

    /// <summary>In the app's preview area.</summary>
    PreviewArea = 2,

    /// <summary>Chosen per file type.</summary>
    Auto = 3
}
