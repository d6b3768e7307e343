/*
 * Tracks a browser-style history of locations. Navigate moves to a new path and item id and,
 * unless told to skip history, pushes the previous location onto Back and clears Forward.
 */
namespace FenneRia.State;

public sealed class WorkspaceNavigationState
{
    public List<WorkspaceHistoryEntry> Back { get; set; } = [];
    public List<WorkspaceHistoryEntry> Forward { get; set; } = [];
    public string? CurrentPath { get; set; }
    public string? CurrentItemId { get; set; }

    public void Navigate(string path, string itemId, bool addHistory = true)
    {
        // Navigating to the current location does nothing, so no duplicate history entry is added.
        if (string.Equals(CurrentPath, path, StringComparison.Ordinal)
            && string.Equals(CurrentItemId, itemId, StringComparison.Ordinal))
            return;

        if (addHistory)
        {
            // The first navigation records an entry whose path and item id are both null.
            Back.Add(new(CurrentPath, CurrentItemId));
            // Back holds at most 100 entries, and the oldest is dropped first.
            if (Back.Count > 100)
                Back.RemoveAt(0);
            Forward.Clear();
        }

        CurrentPath = path;
        CurrentItemId = itemId;
    }
}

public sealed record WorkspaceHistoryEntry(string? Path, string? ItemId);
