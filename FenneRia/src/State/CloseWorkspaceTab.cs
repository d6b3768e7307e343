namespace FenneRia.State;

/// <summary>Close a tab by identifier.</summary>
/// <param name="TabId">Tab identifier to close.</param>
public sealed record CloseWorkspaceTab(Guid TabId) : WorkspaceCommand;
