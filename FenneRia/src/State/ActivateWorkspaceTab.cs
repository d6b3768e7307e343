namespace FenneRia.State;

/// <summary>Switch to an existing tab.</summary>
/// <param name="TabId">Tab identifier to activate.</param>
public sealed record ActivateWorkspaceTab(Guid TabId) : WorkspaceCommand;
