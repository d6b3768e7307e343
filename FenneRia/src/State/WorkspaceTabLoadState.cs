namespace FenneRia.State;

/// <summary>
/// Load state of an item-first surface payload. Initial
/// <see cref="WorkspaceItemRequest"/> creation can start in
/// <see cref="Loading"/> or <see cref="Unavailable"/>.
/// </summary>
public enum WorkspaceTabLoadState
{
    /// <summary>A <see cref="WorkspaceItemRequest"/> from real identity resolution.</summary>
    Ready,

    /// <summary>
    /// A state that has not committed yet; the surface shows a spinner until it resolves.
    /// </summary>
    Loading,

    /// <summary>A committed state that retains the offending locator payload.</summary>
    Unavailable,
}
