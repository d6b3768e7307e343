namespace FenneRia.State;

/// <summary>
/// The themed bottom overlay surfaces managed by the workspace shell. Exactly one of these can be open
/// at a time — opening another dismisses the current one — so a stray second panel (e.g. Logs opening
/// over Jobs) can never pile up on top of the active overlay.
/// </summary>
public enum DrawerOverlayKind
{
    /// <summary>
    /// None means no drawer overlay is open.
    /// </summary>
    None,
    Jobs,
    Logs
}
