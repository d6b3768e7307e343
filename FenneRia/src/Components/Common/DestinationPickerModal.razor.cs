using FenneRia.Models;
using FenneRia.Services.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.Components.Common;

/// <summary>
/// Reusable "pick a destination library" modal for move-style bulk ops. Reads
/// from the AllSites cache — every site/library pair the user has visibility
/// to (whether they're a member or not). Calls back with the destination
/// drive's Id.
/// </summary>
public partial class DestinationPickerModal : ComponentBase
{
    [Inject] private ISitesService Sites { get; set; } = null!;

    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public string Title { get; set; } = "Move To";
    [Parameter] public string ConfirmLabel { get; set; } = "Move";
    [Parameter] public bool Busy { get; set; }

    /// <summary>Called with the destination drive Id when the user picks a library and confirms.</summary>
    [Parameter] public EventCallback<string> OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private string _filter = "";
    private bool _loading;
    private record Entry(string SiteName, string SiteId, string LibraryName, string DriveId);
    private readonly List<Entry> _entries = new();
    private bool _wasOpen;
    private string? _selectedDriveId;

    /// <summary>
    /// This is recomputed on every access. A blank or whitespace filter returns _entries itself
    /// rather than a copy.
    /// </summary>
    private List<Entry> _filteredEntries =>
        string.IsNullOrWhiteSpace(_filter)
            ? _entries
            : _entries.Where(e =>
                    e.LibraryName.Contains(_filter, StringComparison.OrdinalIgnoreCase) ||
                    e.SiteName.Contains(_filter, StringComparison.OrdinalIgnoreCase))
              .ToList();

    protected override async Task OnParametersSetAsync()
    {
        // OnParametersSetAsync runs on every parent render, including Busy changes, so loading
        // happens only on the closed-to-open edge. Reloading on every render would reset the
        // selection mid-operation.
        if (IsOpen && !_wasOpen)
        {
            _selectedDriveId = null;
            _filter = "";
            await LoadDestinationsAsync();
        }
        _wasOpen = IsOpen;
    }

    private async Task LoadDestinationsAsync()
    {
        _loading = true;
        // This renders the spinner before the first await, because the site loop may take a while.
        StateHasChanged();
        try
        {
            // The list is cleared so that reopening the modal doesn't duplicate rows.
            _entries.Clear();
            // Enumerate every accessible site's libraries.
            foreach (var site in Sites.AllSites)
            {
                var libs = await Sites.LoadLibrariesAsync(site.SiteId);
                foreach (var lib in libs)
                {
                    // OnConfirm needs a drive Id, so libraries without one can't be picked.
                    if (string.IsNullOrEmpty(lib.DriveId)) continue;
                    _entries.Add(new Entry(site.SiteName, site.SiteId, lib.DisplayName, lib.DriveId));
                }
            }
        }
        catch (Exception ex)
        {
            // Entries gathered before the failure stay listed. The modal then shows a partial
            // list, or "No matching libraries."
            Serilog.Log.Warning(ex, "Failed to enumerate destination libraries");
        }
        // The catch swallows every exception, so this line is always reached.
        _loading = false;
    }

    private void OnFilterInput(ChangeEventArgs e)
    {
        // Clicking a row moves DOM focus out of the input, which synthesizes an
        // oninput event with the current (unchanged) value — without this guard
        // that would wipe _selectedDriveId and the row wouldn't paint as active.
        var newValue = e.Value?.ToString() ?? "";
        _filter = newValue;
        // A selection is kept only while its row stays visible, so a hidden library can't be
        // confirmed.
        if (_selectedDriveId is not null
            && !_filteredEntries.Any(entry => entry.DriveId == _selectedDriveId))
        {
            _selectedDriveId = null;
        }
    }

    private async Task OnFilterKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            await OnCancel.InvokeAsync();
            return;
        }
        if (e.Key == "Enter")
        {
            // Enter with exactly one match picks it. With nothing selected and several matches,
            // HandleConfirm does nothing.
            if (_selectedDriveId is null && _filteredEntries.Count == 1)
            {
                _selectedDriveId = _filteredEntries[0].DriveId;
            }
            await HandleConfirm();
        }
    }

    private async Task HandleConfirm()
    {
        // The Enter key paths bypass the disabled button, so the guard is repeated here.
        if (string.IsNullOrEmpty(_selectedDriveId) || Busy) return;
        await OnConfirm.InvokeAsync(_selectedDriveId);
    }
}
