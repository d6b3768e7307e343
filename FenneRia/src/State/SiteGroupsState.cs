using FenneRia.Common.Models;
using FenneRia.Services.Services.SiteGroups;

namespace FenneRia.State;

/// <summary>
/// The site-group list (with members), shared by the Companion Drive add tile and the site-group
/// suggestions on the drive-connect dialog so they agree with one another — and so adding or
/// removing a group from either surface refreshes both, and the app's automatic connect, at once.
/// Loaded off the UI thread like the other shell services.
/// </summary>
public sealed class SiteGroupsState
{
    private readonly ISiteGroupService _groupsService;
    private List<SiteGroup> _groups = [];

    public SiteGroupsState(ISiteGroupService groupsService)
    {
        _groupsService = groupsService;
    }

    public IReadOnlyList<SiteGroup> Groups => _groups;

    public event Action? OnChange;

    /// <summary>
    /// Reloads the list synchronously. Call it from a lifetime/navigation transition (ConnectionState
    /// does, since that path is one) while the cheap SQLite read is still on the caller's thread; a
    /// transition that has already leased its turn onto another thread must defer through a post to
    /// the shell thread instead, since disposing the host context there throws. For irregular events
    /// like site-group add/remove, prefer the async variant below.
    /// </summary>
    public void Reload() => Publish(Load());

    /// <summary>
    /// Reloads the list without blocking the shell thread on the SQLite read. Subscribers (the
    /// site-group list on the drive-connect dialog, the Companion Drive add tile) treat a change as
    /// best-effort and reconcile lazily, so spawning at connect and reloading after add/remove
    /// don't need to wait for the read to land.
    /// </summary>
    public async Task ReloadAsync() => Publish(await Task.Run(Load));

    // Can run after navigation, when ISiteGroupService's connection is already torn down —
    // swallowing keeps the publish and its OnChange subscribers from being skipped.
    private List<SiteGroup> Load()
    {
        try
        {
            return _groupsService.GetAllWithMembers();
        }
        catch (Exception ex)
        {
            // A failure shows up as an empty list, so subscribers cannot tell it apart from having
            // no groups.
            Serilog.Log.Warning(ex, "SiteGroupsState reload failed");
            return [];
        }
    }

    private void Publish(List<SiteGroup> groups)
    {
        // The list is swapped as a whole reference, never changed in place, so readers holding the
        // old Groups see no mutation.
        _groups = groups;
        OnChange?.Invoke();
    }

    public void Clear()
    {
        // Members of a torn-down tenant's groups must not be reused against the new connection.
        if (_groups.Count == 0)
        {
            return;
        }

        _groups = [];
        OnChange?.Invoke();
    }
}
