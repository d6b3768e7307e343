/*
 * Persisted side-panel mode; AutoHide may display as Overlay when narrow.
 */
namespace FenneRia.State;

public enum WorkspacePanelMode
{
    Pinned,
    AutoHide,
    Hidden,
}
