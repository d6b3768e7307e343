/*
 * Immutable command records that describe workspace actions on the two panes and on the comparison
 * view, each deriving from WorkspaceCommand and carrying only its constructor parameters as data.
 */
using FenneRia.Models;
using FenneRia.Services.Services.Comparison;

namespace FenneRia.State;

public sealed record FocusWorkspacePane(WorkspacePaneSide Side) : WorkspaceCommand;

/// <summary>
/// Has no members, so any two instances compare equal under record value equality.
/// </summary>
public sealed record SwapWorkspacePanes : WorkspaceCommand;

public sealed record SetWorkspaceSplitRatio(double Ratio) : WorkspaceCommand;

public sealed record SetWorkspacePaneViewMode(
    WorkspacePaneSide Side,
    FileViewMode Mode) : WorkspaceCommand;

/// <summary>
/// Record equality compares Items by reference, so two commands holding equal items in different
/// collections are not equal.
/// </summary>
public sealed record SetWorkspacePaneSelection(
    WorkspacePaneSide Side,
    IReadOnlyCollection<DriveItemInfo> Items) : WorkspaceCommand;

public sealed record SetWorkspacePaneFocus(
    WorkspacePaneSide Side,
    string? ItemId) : WorkspaceCommand;

/// <summary>
/// Path and ItemId are both nullable, and the record does not require either.
/// </summary>
public sealed record NavigateWorkspacePane(
    WorkspacePaneSide Side,
    string? Path,
    string? ItemId) : WorkspaceCommand;

/// <summary>
/// Opening a comparison carries both pane states in the command itself, and the profile defaults to
/// Content when the caller gives none.
/// </summary>
public sealed record OpenWorkspaceComparison(
    WorkspacePaneState Left,
    WorkspacePaneState Right,
    ComparisonProfileKind Profile = ComparisonProfileKind.Content) : WorkspaceCommand;

public sealed record CloseWorkspaceComparison : WorkspaceCommand;

public sealed record SetWorkspaceComparisonProfile(
    ComparisonProfileKind Profile) : WorkspaceCommand;

public sealed record SetWorkspaceComparisonFilter(
    ComparisonViewFilter Filter) : WorkspaceCommand;
