namespace FenneRia.Services.Services.Settings;

/// <summary>
/// Visibility of a collapsible panel.
/// </summary>
public enum VisibilityState
{
    /// <summary>
    /// Hidden and Collapsed are separate states, so the panel keeps its layout choice when it is
    /// brought back.
    /// </summary>
    Visible,
    Hidden,
    Collapsed
}
