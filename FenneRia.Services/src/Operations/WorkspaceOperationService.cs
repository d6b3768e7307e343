namespace FenneRia.Services.Services.Operations;

/// <summary>An item to copy or move from the Workspace pane.</summary>
public sealed record WorkspaceTransferSource(
    string DriveId,
    string ItemId,
    string Name,
    bool IsFolder,
    long Size,
    string? SourcePath = null);

/// <summary>The folder a Workspace copy or move lands in.</summary>
public sealed record WorkspaceTransferDestination(
    string DriveId,
    string ParentItemId,
    string DisplayName,
    string? Path = null);
