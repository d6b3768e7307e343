using FenneRia.Models;

namespace FenneRia.State;

/// <summary>
/// Shared app state across pages. AppShell listens for OnChange so the sidebar context
/// can re-render after a Browse page navigates to a new library/folder.
/// </summary>
public sealed class AppState
{
    private SiteWithAccess? _currentSite;
    private LibrarySummaryRowData? _currentLibrary;
    private string? _currentPath;
    private string? _currentItemId;
    private string? _recycleBinEnumeratingSiteId;

    public SiteWithAccess? CurrentSite => _currentSite;
    public LibrarySummaryRowData? CurrentLibrary => _currentLibrary;
    public string? CurrentPath => _currentPath;
    /// <summary>Site the Recycle Bin pane is currently enumerating (null = not enumerating).</summary>
    public string? RecycleBinEnumeratingSiteId => _recycleBinEnumeratingSiteId;
    public void SetRecycleBinEnumerating(string? siteId)
    {
        // Unchanged values return early, so repeated calls with the same site id, including null,
        // raise no OnChange and no re-render in listeners.
        if (_recycleBinEnumeratingSiteId == siteId) return;
        _recycleBinEnumeratingSiteId = siteId;
        NotifyStateChanged();
    }
    public string? CurrentItemId => _currentItemId;

    public event Action? OnChange;

    /// <summary>
    /// Replaces all four location fields together and always raises OnChange, even when nothing
    /// changed. An omitted path or itemId becomes null.
    /// </summary>
    public void SetLocation(SiteWithAccess site, LibrarySummaryRowData library, string? path = null, string? itemId = null)
    {
        _currentSite = site;
        _currentLibrary = library;
        _currentPath = path;
        _currentItemId = itemId;
        NotifyStateChanged();
    }

    /// <summary>Clear every site/library/path so the browser starts unnamed. Used when a
    /// tenant switch must reset the session.</summary>
    public void ResetTenantSession()
    {
        _currentSite = null;
        _currentLibrary = null;
        _currentPath = null;
        _currentItemId = null;
        // Also ends any Recycle Bin enumeration, so the pane is not left marked as enumerating a
        // site from the previous tenant.
        _recycleBinEnumeratingSiteId = null;
        NotifyStateChanged();
    }

    /// <summary>
    /// Keeps the current site and library. Leaving out itemId clears the previous id rather than
    /// keeping it.
    /// </summary>
    public void SetPath(string? path, string? itemId = null)
    {
        _currentPath = path;
        _currentItemId = itemId;
        NotifyStateChanged();
    }

    /// <summary>
    /// Handlers run synchronously on the caller's thread. Nothing happens when there are no
    /// subscribers.
    /// </summary>
    public void NotifyStateChanged() => OnChange?.Invoke();
}
