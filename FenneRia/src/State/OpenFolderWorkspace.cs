namespace FenneRia.State;

using FenneRia.Models;

/// <summary>Open a folder workspace for column-view file exploration.</summary>
/// <param name="Site">Site the library belongs to.</param>
/// <param name="Library">Library row.</param>
/// <param name="Path">Absolute path of the folder to open.</param>
/// <param name="ItemId">Graph item identifier of the folder.</param>
/// <param name="Activate">Whether to switch to the tab.</param>
public sealed record OpenFolderWorkspace(SiteWithAccess Site, LibrarySummaryRowData Library, string Path, string ItemId, bool Activate = true) : WorkspaceCommand;
