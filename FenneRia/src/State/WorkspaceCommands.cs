using FenneRia.Models;

namespace FenneRia.State;

public sealed record SetWorkspaceLayout(WorkspaceLayoutMode Mode) : WorkspaceCommand;

public sealed record CloseWorkspaceTabsToRight(Guid TabId) : WorkspaceCommand;
public sealed record CloseOtherWorkspaceTabs(Guid TabId) : WorkspaceCommand;
/// <summary>
/// Carries no data, so every instance of this command compares equal to every other.
/// </summary>
public sealed record ReopenClosedWorkspaceTab : WorkspaceCommand;
public sealed record MoveWorkspaceTab(Guid TabId, int NewIndex) : WorkspaceCommand;

public sealed record SetWorkspaceViewMode(FileViewMode Mode) : WorkspaceCommand;
public sealed record SetWorkspaceSort(string Key, bool Ascending) : WorkspaceCommand;
public sealed record SetWorkspaceFilter(string Filter) : WorkspaceCommand;
public sealed record SetWorkspaceSearch(string SearchText) : WorkspaceCommand;
public sealed record SetWorkspaceTreeExpansion(string ItemId, bool Expanded) : WorkspaceCommand;
/// <summary>
/// Record equality compares Items by reference, so two selections holding the same items in
/// different collections are not equal. ProjectProperties defaults to true when omitted; an empty
/// selection reaches the Properties panel (which then shows the current location) only with
/// AnchorIfEmpty.
/// </summary>
public sealed record SetWorkspaceSelection(
    IReadOnlyCollection<DriveItemInfo> Items,
    bool ProjectProperties = true,
    bool AnchorIfEmpty = false) : WorkspaceCommand;
/// <summary>
/// ItemId is nullable, so a null focus target is allowed.
/// </summary>
public sealed record SetWorkspaceFocus(string? ItemId) : WorkspaceCommand;
