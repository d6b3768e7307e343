/*
 * Holds the display state of one view: view mode, filter, search text, sort, expanded and selected
 * item ids, focused item and scroll offset.
 */
namespace FenneRia.State;

public sealed class WorkspacePresentationState
{
    public FileViewMode ViewMode { get; set; }
    public string? Filter { get; set; }
    public string? SearchText { get; set; }
    public string SortKey { get; set; } = "name";
    public bool SortAscending { get; set; } = true;
    /// <summary>
    /// The id sets compare ordinally, so ids that differ only in case are kept as separate entries.
    /// </summary>
    public HashSet<string> ExpandedTreeItemIds { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> SelectedItemIds { get; set; } = new(StringComparer.Ordinal);
    public string? FocusedItemId { get; set; }
    public double ScrollOffset { get; set; }
}
