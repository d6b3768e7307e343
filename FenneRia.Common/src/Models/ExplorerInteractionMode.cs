namespace FenneRia.Models;

/// <summary>How the explorer activates items.</summary>
public enum ExplorerInteractionMode
{
    /// <summary>Double-click to open.</summary>
    DoubleClick = 0,

    /// <summary>Single-click to open.</summary>
    SingleClick = 1,

    /// <summary>Double-click to open (settings page names).</summary>
    Explorer = DoubleClick,
    DoubleClickActivates = DoubleClick,

    /// <summary>Single-click to open (settings page names).</summary>
    Guided = SingleClick,
    SingleClickActivates = SingleClick
}
