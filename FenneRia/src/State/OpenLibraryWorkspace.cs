namespace FenneRia.State;

using FenneRia.Models;

/// <summary>Open or focus a library's workspace tab.</summary>
/// <param name="Site">Site of the library.</param>
/// <param name="Library">Library row.</param>
/// <param name="Activate">Whether to switch to the tab.</param>
public sealed record OpenLibraryWorkspace(SiteWithAccess Site, LibrarySummaryRowData Library, bool Activate = true) : WorkspaceCommand;
