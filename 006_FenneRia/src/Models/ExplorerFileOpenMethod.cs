namespace FenneRia.Models;

/// <summary>How the explorer opens a file.</summary>
public enum ExplorerFileOpenMethod
{
    /// <summary>In the browser.</summary>
    Web = 0,

    /// <summary>With a local application.</summary>
    Local = 1
}
