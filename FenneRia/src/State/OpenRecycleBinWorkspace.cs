namespace FenneRia.State;

using FenneRia.Models;

/// <summary>Open a site's recycle bin workspace, optionally scoped to a library drive.</summary>
/// <param name="Site">Site to inspect.</param>
/// <param name="DriveId">Optional library drive id; <see langword="null"/> for site-level bin.</param>
/// <param name="LibraryName">Display name of the library drive, if known.</param>
/// <param name="Activate">Whether to switch to the tab.</param>
public sealed record OpenRecycleBinWorkspace(
    SiteWithAccess Site,
    string? DriveId = null,
    string? LibraryName = null,
    bool Activate = true) : WorkspaceCommand;
