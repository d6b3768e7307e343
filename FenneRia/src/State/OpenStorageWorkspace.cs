namespace FenneRia.State;

using FenneRia.Models;

/// <summary>Open a storage workspace, optionally focused on a library drive folder.</summary>
/// <param name="Site">Site to inspect.</param>
/// <param name="Library">Library to focus; <see langword="null"/> for site overview.</param>
/// <param name="FolderPath">Optional folder path to preselect in the explorer.</param>
/// <param name="FolderItemId">Optional Graph item id for <paramref name="FolderPath"/>.</param>
/// <param name="Activate">Whether to switch to the tab.</param>
public sealed record OpenStorageWorkspace(
    SiteWithAccess Site,
    LibrarySummaryRowData? Library,
    string? FolderPath = null,
    string? FolderItemId = null,
    bool Activate = true) : WorkspaceCommand;
