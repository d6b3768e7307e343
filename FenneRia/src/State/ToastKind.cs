namespace FenneRia.State;

/// <summary>
/// Semantic severity of a <see cref="WorkspaceToast"/>. Renderers map this to the
/// corresponding severity color and icon (success ⇒ success, error ⇒ error, info ⇒ info).
/// </summary>
public enum ToastKind
{
    /// <summary>
    /// Each member maps to the status color of the same name.
    /// </summary>
    Success,
    Error,
    Info
}
