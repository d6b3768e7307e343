/*
 * Declares workspace commands as sealed positional records deriving from WorkspaceCommand, each
 * carrying only the values its action needs; records compare by value, so commands with equal
 * arguments are equal.
 */
namespace FenneRia.State;

public sealed record SetWorkspaceScrollAnchor(double Offset) : WorkspaceCommand;
public sealed record NavigateWorkspace(string Path, string? ItemId) : WorkspaceCommand;
public sealed record SetPanelMode(string Panel, WorkspacePanelMode Mode) : WorkspaceCommand;
public sealed record SetPanelWidth(string Panel, double Width) : WorkspaceCommand;
public sealed record SetTemporaryPanel(string? Panel) : WorkspaceCommand;
public sealed record ViewportChanged(double AvailableWidth) : WorkspaceCommand;
/// <summary>
/// These commands carry no data, so any two instances of the same one compare equal.
/// </summary>
public sealed record RetryWorkspaceLocation : WorkspaceCommand;
public sealed record ChooseWorkspaceLocation : WorkspaceCommand;
public sealed record MarkWorkspaceLocationUnavailable(string ErrorCode) : WorkspaceCommand;
public sealed record NavigateWorkspaceBack : WorkspaceCommand;
public sealed record NavigateWorkspaceForward : WorkspaceCommand;
/// <summary>
/// Omitting the argument gives a vertical split, so CreateWorkspaceSplit() equals
/// CreateWorkspaceSplit(WorkspaceSplitOrientation.Vertical).
/// </summary>
public sealed record CreateWorkspaceSplit(WorkspaceSplitOrientation Orientation = WorkspaceSplitOrientation.Vertical) : WorkspaceCommand;
public sealed record CloseWorkspaceSplit(WorkspacePaneSide KeepSide) : WorkspaceCommand;
public sealed record PromoteWorkspaceSplitToTabs : WorkspaceCommand;
