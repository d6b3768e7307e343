using System.Globalization;
using FenneRia.Common.Models.Search;
using FenneRia.Services.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// The criteria form on the left of Advanced Search. It starts from <see cref="InitialCriteria"/>
/// (or empty, in <see cref="DefaultScope"/>), keeps the user's edits locally, and hands them back
/// as a <see cref="SearchCriteria"/> through <see cref="BuildCriteria"/> when the workspace runs
/// the search. Sizes are edited in MB and dates as local calendar days.
/// </summary>
public class AdvancedSearchCriteriaPanel : ComponentBase
{
    /// <summary>
    /// The scopes the form offers, in menu order. A prefill naming any other scope (such as the
    /// recycle-bin or storage prefills) opens in <see cref="DefaultScope"/> instead.
    /// </summary>
    private static readonly (string Label, SearchScope Value)[] ScopeOptions =
    [
        ("This folder", SearchScope.CurrentFolder),
        ("This library", SearchScope.CurrentLibrary),
        ("This site", SearchScope.CurrentSite),
        ("Selected sites", SearchScope.SelectedSites),
        ("All sites", SearchScope.AllLoadedSites),
    ];

    private const double BytesPerMb = 1024d * 1024d;

    private string _query = "";
    private SearchScope _scope;
    private HashSet<string> _siteIds = new(StringComparer.OrdinalIgnoreCase);
    private List<string> _libraryIds = new();
    private string _fileTypes = "";
    private bool _includeFiles = true;
    private bool _includeFolders = true;
    private string _minSizeMb = "";
    private string _maxSizeMb = "";
    private string _modifiedAfter = "";
    private string _modifiedBefore = "";
    private string _createdAfter = "";
    private string _createdBefore = "";
    private string _pathContains = "";
    private string _owner = "";
    private bool _largeOnly;
    private bool _staleOnly;
    private bool _emptyFoldersOnly;
    private bool _duplicatesOnly;
    private bool _loaded;
    private SearchCriteria? _loadedFrom;

    [Inject] private ISitesService Sites { get; set; } = null!;

    /// <summary>Criteria the form opens with; null opens an empty form.</summary>
    [Parameter] public SearchCriteria? InitialCriteria { get; set; }

    /// <summary>Scope used when the initial criteria name none the form offers, and after a reset.</summary>
    [Parameter] public SearchScope DefaultScope { get; set; }

    protected override void OnParametersSet()
    {
        // The workspace re-renders this panel while a search runs; the form is filled only when
        // it first opens or is handed other initial criteria, so those renders keep the edits.
        if (_loaded && ReferenceEquals(InitialCriteria, _loadedFrom)) return;
        _loaded = true;
        _loadedFrom = InitialCriteria;
        Load(InitialCriteria);
    }

    /// <summary>Empties the form, back to <see cref="DefaultScope"/>.</summary>
    public void Reset()
    {
        Load(null);
        StateHasChanged();
    }

    /// <summary>The form's current values as criteria for <paramref name="surface"/>.</summary>
    public SearchCriteria BuildCriteria(SearchSurface surface) => new()
    {
        QueryText = _query.Trim(),
        Surface = surface,
        Scope = _scope,
        // Site choices only mean something for the selected-sites scope; the other scopes
        // resolve against the current location.
        SelectedSiteIds = _scope == SearchScope.SelectedSites ? _siteIds.ToList() : new(),
        SelectedLibraryIds = _scope == SearchScope.SelectedSites ? _libraryIds.ToList() : new(),
        FileTypes = _fileTypes
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(type => type.TrimStart('.').ToLowerInvariant())
            .Where(type => type.Length > 0)
            .Distinct()
            .ToList(),
        IncludeFiles = _includeFiles,
        IncludeFolders = _includeFolders,
        MinSizeBytes = ParseMb(_minSizeMb),
        MaxSizeBytes = ParseMb(_maxSizeMb),
        ModifiedAfter = ParseDay(_modifiedAfter),
        ModifiedBefore = ParseDay(_modifiedBefore),
        CreatedAfter = ParseDay(_createdAfter),
        CreatedBefore = ParseDay(_createdBefore),
        PathContains = string.IsNullOrWhiteSpace(_pathContains) ? null : _pathContains.Trim(),
        OwnerOrModifiedBy = string.IsNullOrWhiteSpace(_owner) ? null : _owner.Trim(),
        LargeFilesOnly = _largeOnly,
        StaleFilesOnly = _staleOnly,
        EmptyFoldersOnly = _emptyFoldersOnly,
        PossibleDuplicatesOnly = _duplicatesOnly,
    };

    private void Load(SearchCriteria? criteria)
    {
        var c = criteria ?? new SearchCriteria();
        _query = c.QueryText ?? "";
        _scope = criteria is not null && ScopeOptions.Any(option => option.Value == criteria.Scope) ? criteria.Scope : DefaultScope;
        _siteIds = new HashSet<string>(c.SelectedSiteIds, StringComparer.OrdinalIgnoreCase);
        _libraryIds = c.SelectedLibraryIds.ToList();
        _fileTypes = string.Join(", ", c.FileTypes);
        _includeFiles = c.IncludeFiles;
        _includeFolders = c.IncludeFolders;
        _minSizeMb = FormatMb(c.MinSizeBytes);
        _maxSizeMb = FormatMb(c.MaxSizeBytes);
        _modifiedAfter = FormatDay(c.ModifiedAfter);
        _modifiedBefore = FormatDay(c.ModifiedBefore);
        _createdAfter = FormatDay(c.CreatedAfter);
        _createdBefore = FormatDay(c.CreatedBefore);
        _pathContains = c.PathContains ?? "";
        _owner = c.OwnerOrModifiedBy ?? "";
        _largeOnly = c.LargeFilesOnly;
        _staleOnly = c.StaleFilesOnly;
        _emptyFoldersOnly = c.EmptyFoldersOnly;
        _duplicatesOnly = c.PossibleDuplicatesOnly;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "adv-criteria");

        AddInput(builder, 2, "Name contains", "text", _query, "Search text", v => _query = v);

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "adv-criteria-field");
        builder.AddMarkupContent(5, "<span class=\"adv-criteria-label\">Scope</span>");
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "value", _scope.ToString());
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            if (Enum.TryParse<SearchScope>(e.Value?.ToString(), out var scope)) _scope = scope;
        }));
        foreach (var (label, value) in ScopeOptions)
        {
            builder.OpenElement(9, "option");
            builder.AddAttribute(10, "value", value.ToString());
            builder.AddAttribute(11, "selected", value == _scope);
            builder.AddContent(12, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_scope == SearchScope.SelectedSites)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "adv-criteria-sites");
            builder.AddAttribute(15, "role", "group");
            builder.AddAttribute(16, "aria-label", "Sites to search");
            foreach (var site in Sites.AllSites.OrderBy(s => s.SiteName, StringComparer.CurrentCultureIgnoreCase))
            {
                var siteId = site.SiteId;
                AddCheck(builder, 17, site.SiteName, _siteIds.Contains(siteId), v =>
                {
                    if (v) _siteIds.Add(siteId); else _siteIds.Remove(siteId);
                });
            }
            builder.CloseElement();
        }

        AddInput(builder, 18, "File types", "text", _fileTypes, "e.g. pdf, docx", v => _fileTypes = v);

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "adv-criteria-row");
        AddCheck(builder, 21, "Files", _includeFiles, v => _includeFiles = v);
        AddCheck(builder, 22, "Folders", _includeFolders, v => _includeFolders = v);
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "adv-criteria-row");
        AddInput(builder, 25, "Min size (MB)", "number", _minSizeMb, null, v => _minSizeMb = v);
        AddInput(builder, 26, "Max size (MB)", "number", _maxSizeMb, null, v => _maxSizeMb = v);
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "adv-criteria-row");
        AddInput(builder, 29, "Modified after", "date", _modifiedAfter, null, v => _modifiedAfter = v);
        AddInput(builder, 30, "Modified before", "date", _modifiedBefore, null, v => _modifiedBefore = v);
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "adv-criteria-row");
        AddInput(builder, 33, "Created after", "date", _createdAfter, null, v => _createdAfter = v);
        AddInput(builder, 34, "Created before", "date", _createdBefore, null, v => _createdBefore = v);
        builder.CloseElement();

        AddInput(builder, 35, "Path contains", "text", _pathContains, "Folder or path text", v => _pathContains = v);
        AddInput(builder, 36, "Owner or modified by", "text", _owner, "Name or email", v => _owner = v);

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "adv-criteria-flags");
        builder.AddMarkupContent(39, "<span class=\"adv-criteria-label\">Only</span>");
        AddCheck(builder, 40, "Large files", _largeOnly, v => _largeOnly = v);
        AddCheck(builder, 41, "Stale files", _staleOnly, v => _staleOnly = v);
        AddCheck(builder, 42, "Empty folders", _emptyFoldersOnly, v => _emptyFoldersOnly = v);
        AddCheck(builder, 43, "Possible duplicates", _duplicatesOnly, v => _duplicatesOnly = v);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each field helper opens a region so its inner sequence numbers never clash with the
    /// caller's. Values are kept as the input's text (dates as "yyyy-MM-dd") and read when the
    /// criteria are built.
    /// </summary>
    private void AddInput(RenderTreeBuilder builder, int sequence, string label, string type, string value, string? placeholder, Action<string> set)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "adv-criteria-field");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "adv-criteria-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", type);
        builder.AddAttribute(7, "placeholder", placeholder);
        builder.AddAttribute(8, "min", type == "number" ? "0" : null);
        builder.AddAttribute(9, "step", type == "number" ? "any" : null);
        builder.AddAttribute(10, "value", value);
        builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => set(e.Value?.ToString() ?? "")));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddCheck(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> set)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "adv-criteria-check");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", value);
        builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => set(e.Value is true)));
        builder.CloseElement();
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Blank, unparsable or negative text means no bound.</summary>
    private static long? ParseMb(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mb) && mb >= 0
            ? (long)Math.Round(mb * BytesPerMb)
            : null;

    private static string FormatMb(long? bytes) =>
        bytes is { } value ? (value / BytesPerMb).ToString("0.##", CultureInfo.InvariantCulture) : "";

    /// <summary>A calendar day ("yyyy-MM-dd", as date inputs send it) becomes its local midnight; blank means no bound.</summary>
    private static DateTimeOffset? ParseDay(string text) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var day)
            ? new DateTimeOffset(day)
            : null;

    private static string FormatDay(DateTimeOffset? at) =>
        at?.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
}
