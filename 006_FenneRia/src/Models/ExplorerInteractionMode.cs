namespace FenneRia.Models;

/// <summary>How the explorer activates items.</summary>
public enum ExplorerInteractionMode
{
    /// <summary>Double-click to open.</summary>
    DoubleClick = 0,

    /// <summary>Single-click to open.</summary>
    SingleClick = 1
}
