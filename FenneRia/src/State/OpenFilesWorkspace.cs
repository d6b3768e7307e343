namespace FenneRia.State;

using FenneRia.Models;

/// <summary>Open a files workspace, optionally navigating to a path.</summary>
/// <param name="Site">Site the library belongs to.</param>
/// <param name="Library">Library row.</param>
/// <param name="Path">Optional path within the library.</param>
/// <param name="ItemId">Optional Graph item identifier for the target folder.</param>
/// <param name="Activate">Whether to switch to the tab.</param>
public sealed record OpenFilesWorkspace(SiteWithAccess Site, LibrarySummaryRowData Library, string? Path = null, string? ItemId = null, bool Activate = true) : WorkspaceCommand;
