using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenneRia.Common.Models;
using FenneRia.Models;
using FenneRia.Components.Common;
using FenneRia.Services;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Settings;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.Components.Chrome;

/// <summary>
/// sidebar.jsx port — the Explorer with: sidebar filter, groups section,
/// Pinned / other site sections (SiteNode per site), context-first selection,
/// arrow-key selection with focus return into the explorer, and the Tenant
/// chip + account popover.
/// </summary>
public partial class ScopeRail : ComponentBase, IDisposable
{
    [Parameter] public EventCallback OnSignOut { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private ISettingsService Settings { get; set; } = default!;
    [Inject] private ITenantSessionCoordinator TenantSessions { get; set; } = default!;
    [Inject] private IAuthService Auth { get; set; } = default!;
    [Inject] private SiteGroupsState Groups { get; set; } = default!;
    [Inject] private ISitesService Sites { get; set; } = default!;
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;

    // Arrow-key cursor state. _activeSiteId is the most recently focused site
    // (per-item tabindex matches the WAI-ARIA "one tabbable, others -1" rule
    // and survives incremental tree re-renders). _focusSignal increments on
    // Up/Down so the target node focuses itself without flicker — the sidebar
    // is incrementally rendered and must never be rebuilt to move focus
    // (FE-H1).
    private string? _activeSiteId;
    private int _focusSignal;

    // Keyboard handlers only suppress the browser default for keys they handle.
    private bool _groupPreventDefault;
    private bool _memberPreventDefault;

    public ScopeRail()
    {
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    // Returned in render order (pinned first, then filtered unpinned) so the
    // cursor moves through exactly the rows the rail displays (SL-H3).
    private List<SiteWithAccess> VisibleSites()
    {
        // Pinned sites come first and filtered unpinned sites follow, matching the markup order.
        // Pinned sites are not filtered here, so they stay visible and reachable by the cursor
        // whatever the filter text.
        var visible = new List<SiteWithAccess>(Sites.PinnedSites);
        visible.AddRange(FilteredUnpinnedSites);
        return visible;
    }

    // The active site, clamped to a visible site: if the remembered
    // _activeSiteId was filtered out or unpinned, the first visible site
    // becomes the cursor.
    private string EffectiveActiveSiteId()
    {
        var visible = VisibleSites();
        if (_activeSiteId is not null &&
            visible.Any(s => string.Equals(s.SiteId, _activeSiteId, StringComparison.OrdinalIgnoreCase)))
            return _activeSiteId;
        // An empty string matches no SiteId, so with nothing visible no row is keyboard-active.
        return visible.Count > 0 ? visible[0].SiteId : "";
    }

    // SiteNode reports deliberate focus (pointer/keyboard) so the cursor
    // tracks it; it does not bump _focusSignal, so no refocus loop (SL-H1).
    private void OnSiteFocused(string siteId) => _activeSiteId = siteId;

    private void MoveCursor(string direction)
    {
        var visible = VisibleSites();
        if (visible.Count == 0) return;

        var active = EffectiveActiveSiteId();
        var idx = visible.FindIndex(s =>
            string.Equals(s.SiteId, active, StringComparison.OrdinalIgnoreCase));
        // This is a fallback only. EffectiveActiveSiteId already returns a visible id or, when the
        // list is non-empty, the first one.
        if (idx < 0) idx = 0;

        // The cursor clamps at both ends rather than wrapping. With 5 rows, "down" from index 4
        // stays at 4 and "up" from 0 stays at 0. Any direction other than "down" counts as up.
        var next = direction == "down" ? Math.Min(idx + 1, visible.Count - 1)
                                       : Math.Max(idx - 1, 0);
        _activeSiteId = visible[next].SiteId;
        // The signal is bumped even when the index did not change at an end. The focused row
        // therefore still gets a fresh signal.
        _focusSignal++;   // the target node matches this against its own row
    }

    // Announces sites-loading progress without polling.
    private string SiteTreeStatus => Sites.AllSites.Any()
        ? $"{Sites.AllSites.Count} sites loaded"
        : "Loading sites…";

    // Explorer filter query (sidebar-filter), bound on input.
    private string _filter = "";
    // Expanded site groups in the explorer (sidebar.jsx expandedGroups state).
    private readonly HashSet<long> _expandedGroups = new();

    protected override async Task OnInitializedAsync()
    {
        Sites.OnChange += OnSitesChanged;
        Groups.OnChange += OnGroupsChanged;
        TenantSessions.OnChange += OnTenantSessionChanged;
        // Handlers are attached before the reload, so a change raised during ReloadAsync still
        // queues a render. Dispose detaches the same three.
        await Groups.ReloadAsync();
    }

    // ---- sidebar.jsx: tenant chip + account popover ----

    private bool _tenantMenuOpen;
    private bool _confirmTenantSwitch;
    private bool _addTenantOpen;
    private bool _pendingAddTenant;
    private bool _dontWarnBeforeTenantChangeAgain;
    private TenantAccountDescriptor? _pendingTenant;

    private async Task ToggleTenantMenu()
    {
        _tenantMenuOpen = !_tenantMenuOpen;
        // The list is refreshed only on opening, not on closing. The popover first renders the
        // current list and then re-renders once the refresh completes.
        if (_tenantMenuOpen) await TenantSessions.RefreshTenantListAsync();
    }

    private void CloseTenantMenu() => _tenantMenuOpen = false;

    private bool IsCurrentTenant(TenantAccountDescriptor tenant)
    {
        var current = TenantSessions.CurrentTenant;
        return current is not null &&
               string.Equals(current.TenantId, tenant.TenantId, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(current.AccountLocator, tenant.AccountLocator, StringComparison.OrdinalIgnoreCase);
    }

    private void SelectTenant(TenantAccountDescriptor tenant)
    {
        _tenantMenuOpen = false;
        _pendingTenant = tenant;
        // This clears any earlier add request, so ConfirmTenantChange switches tenants rather than
        // opening the add dialog.
        _pendingAddTenant = false;
        if (ShouldWarnBeforeTenantChange())
        {
            // The checkbox resets each time the warning opens, so opting out always requires a
            // fresh tick.
            _dontWarnBeforeTenantChangeAgain = false;
            _confirmTenantSwitch = true;
            return;
        }
        // This is fire-and-forget. A failed switch is reported by PerformTenantSwitch's toast, not
        // through this handler.
        _ = InvokeAsync(PerformTenantSwitch);
    }

    private void RequestAddTenant()
    {
        _tenantMenuOpen = false;
        // Clearing the pending tenant means a later PerformTenantSwitch returns early and never
        // switches to a stale choice.
        _pendingTenant = null;
        _pendingAddTenant = true;
        if (ShouldWarnBeforeTenantChange())
        {
            _dontWarnBeforeTenantChangeAgain = false;
            _confirmTenantSwitch = true;
            return;
        }
        _addTenantOpen = true;
    }

    private async Task ConfirmTenantChange()
    {
        _confirmTenantSwitch = false;
        if (_dontWarnBeforeTenantChangeAgain)
            Settings.SetInstallation("tenantChangeWarnBeforeClosingTabs", "false");
        _dontWarnBeforeTenantChangeAgain = false;
        if (_pendingAddTenant)
        {
            _addTenantOpen = true;
            // The add path opens the login dialog here instead of switching. The actual tenant
            // change then happens inside TenantLoginModal.
            _pendingAddTenant = false;
            return;
        }
        await PerformTenantSwitch();
    }

    private Task CancelTenantChange()
    {
        _confirmTenantSwitch = false;
        _pendingTenant = null;
        _pendingAddTenant = false;
        _dontWarnBeforeTenantChangeAgain = false;
        return Task.CompletedTask;
    }

    private bool ShouldWarnBeforeTenantChange()
    {
        // With no open tabs there is nothing to close, so no warning is shown whatever the
        // preferences say.
        if (!TenantSessions.HasOpenTabs) return false;
        // Missing preferences default to both flags on, so the warning is shown. Both flags must
        // be true for the prompt to appear.
        var prefs = Settings.GetTenantDataGuardrails() ?? new TenantDataGuardrailPreferences(true, true);
        return prefs.CloseAllOpenTabs && prefs.WarnBeforeClosingTabs;
    }

    private Task OpenMultiTenantGuardrailSettings()
    {
        _confirmTenantSwitch = false;
        _pendingTenant = null;
        _pendingAddTenant = false;
        _dontWarnBeforeTenantChangeAgain = false;
        Nav.NavigateTo("/settings?tab=general#multi-tenant-guardrails");
        return Task.CompletedTask;
    }

    private async Task PerformTenantSwitch()
    {
        // The pending tenant is taken and cleared before the await, so a second call during the
        // switch finds null and does nothing.
        var target = _pendingTenant;
        _pendingTenant = null;
        if (target is null) return;
        var switchResult = await TenantSessions.SwitchAsync(target);
        if (switchResult.Succeeded)
            Toasts.Success($"Switched to {target.FriendlyName}.");
        else
            Toasts.Error(switchResult.Error ?? "Tenant switch failed.");
    }

    private Task CloseAddTenant()
    {
        _addTenantOpen = false;
        return Task.CompletedTask;
    }

    private Task TenantAdded()
    {
        _tenantMenuOpen = false;
        // This reads CurrentTenant after the add. If it is still null, a neutral phrase is used
        // instead of a name.
        Toasts.Success($"Switched to {TenantSessions.CurrentTenant?.FriendlyName ?? "the added tenant"}.");
        return Task.CompletedTask;
    }

    private void OnTenantSessionChanged()
    {
        // Events can still arrive after Dispose. The flag stops them from queuing renders on a
        // torn-down component.
        if (_disposed) return;
        _render.Notify();
    }

    private void OnSitesChanged()
    {
        if (_disposed) return;
        _render.Notify();
    }

    public void Dispose()
    {
        _disposed = true;
        Sites.OnChange -= OnSitesChanged;
        Groups.OnChange -= OnGroupsChanged;
        TenantSessions.OnChange -= OnTenantSessionChanged;
        // The coalescer is disposed last, after all handlers are detached, so no Notify can reach
        // it afterwards.
        _render.Dispose();
    }

    // ---- sidebar.jsx: filter + Sites list ----

    // Keyboard mirrors for the explorer group rows: Enter/Space toggles,
    // ArrowRight/ArrowLeft expands / collapses a group.
    private void OnGroupKeyDown(KeyboardEventArgs e, long id)
    {
        // The flag is set before the key is handled. It stays true only for handled keys, so Tab
        // and other keys keep their browser behaviour.
        _groupPreventDefault = true;
        switch (e.Key)
        {
            case "Enter" or " ":
                ToggleGroup(id);
                break;
            case "ArrowRight":
                _expandedGroups.Add(id);
                break;
            case "ArrowLeft":
                _expandedGroups.Remove(id);
                break;
            default:
                _groupPreventDefault = false;
                break;
        }
    }

    private async Task OnMemberKeyDown(KeyboardEventArgs e, SiteWithAccess site)
    {
        _memberPreventDefault = true;
        if (e.Key is "Enter" or " ") await OpenSite(site);
        else _memberPreventDefault = false;
    }

    // ---- Filtered site list + Sites / Groups sections (sidebar.jsx) ----

    private bool _disposed;
    // Coalesces the burst of same-frame OnChange pulses into a single
    // StateHasChanged (FE general-M3).
    private readonly RenderCoalescer _render;

    // Unpinned sites matching the filter (pinned ones render above).
    private IEnumerable<SiteWithAccess> FilteredUnpinnedSites
    {
        get
        {
            // Pinned sites are matched case-insensitively, which is the same comparison used for
            // the cursor, so a pinned site never appears twice.
            var pinnedIds = new HashSet<string>(
                Sites.PinnedSites.Select(p => p.SiteId), StringComparer.OrdinalIgnoreCase);
            return Sites.Filter(_filter).Where(s => !pinnedIds.Contains(s.SiteId));
        }
    }

    private void OnGroupsChanged()
    {
        if (_disposed) return;
        _render.Notify();
    }

    // Expand/collapse a site group.
    private void ToggleGroup(long id)
    {
        // Add returns false when the id is already present. That case means the group was
        // expanded, so it is collapsed instead.
        if (!_expandedGroups.Add(id)) _expandedGroups.Remove(id);
    }

    // Context-first open of a discovered site: selects it and loads its
    // first resolved library. With no known library the empty picker opens
    // instead.
    private async Task OpenSite(SiteWithAccess site)
    {
        // Only the first library is opened. A site with several libraries opens its first listed
        // one.
        var firstLibrary = site.Libraries.FirstOrDefault();
        if (firstLibrary is not null)
        {
            await Workspace.ExecuteAsync(new OpenLibraryWorkspace(
                site, new LibrarySummaryRowData
                {
                    DriveId = firstLibrary.DriveId,
                    ListId = firstLibrary.ListId,
                    DisplayName = firstLibrary.LibraryName,
                }, true));
        }
        else
        {
            await Workspace.ExecuteAsync(new ChooseWorkspaceLocation());
        }
    }

    private string GroupMemberLabel(SiteGroupMember m, SiteWithAccess site)
    {
        // Members that are not libraries, or that have no drive id, show the site name alone. So
        // does a library whose drive is not among the site's libraries.
        if (m.Kind != "library" || string.IsNullOrEmpty(m.DriveId))
            return site.SiteName;
        var lib = site.Libraries.FirstOrDefault(l =>
            string.Equals(l.DriveId, m.DriveId, StringComparison.OrdinalIgnoreCase));
        return lib is not null ? $"{site.SiteName} / {lib.LibraryName}" : site.SiteName;
    }
    // Tenant chip label: real tenant name once the account list resolves,
    // else the domain guess.
    private string TenantDisplayName
    {
        get
        {
            if (TenantSessions.CurrentTenant is { } tenant) return tenant.FriendlyName;
            var email = Auth.UserEmail;
            if (!string.IsNullOrEmpty(email) && email.Contains('@'))
            {
                var domain = email.Split('@')[1] ?? "";
                // An email ending in "@" or "@.x" gives an empty company, which falls through to
                // the tenant id.
                var company = domain.Split('.')[0];
                if (!string.IsNullOrEmpty(company))
                    return char.ToUpper(company[0]) + company[1..];
            }
            // No name known yet: a shortened tenant id, else a neutral label.
            var tenantId = Auth.EffectiveTenantId;
            if (!string.IsNullOrEmpty(tenantId))
                return tenantId.Length <= 12 ? tenantId : tenantId[..12] + "…";
            return "Tenant";
        }
    }
}
