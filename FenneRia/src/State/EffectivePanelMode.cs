namespace FenneRia.State;

/// <summary>
/// The shell's synchronous projection of one side panel at a specific workspace width.
/// <see cref="Overlay"/> is a temporary presentation of the stored AutoHide mode during an
/// in-progress narrow layout; it is intentionally separate from the persisted
/// <see cref="WorkspacePanelMode"/> so widening can restore the user's prior choice.
/// </summary>
public enum EffectivePanelMode
{
    /// <summary>
    /// Overlay exists only in this projection; WorkspacePanelMode has no matching member.
    /// </summary>
    Docked,
    Rail,
    Overlay,
    Hidden,
}
