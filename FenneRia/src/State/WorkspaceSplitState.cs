/*
 * Models split and compare views, each built from a left pane and a right pane. A pane carries its
 * site and library location, its own navigation and presentation state, and its load status. Split
 * state adds orientation, a ratio and which side has focus. Compare state adds a profile, a
 * filter, path mappings, exclusions, row selection, revision counters and results. Properties
 * marked JsonIgnore are computed, or kept only in memory, and are left out of serialized output.
 */
using System.Text.Json.Serialization;

namespace FenneRia.State;

public sealed class WorkspacePaneState
{
    /// <summary>
    /// Each new pane instance generates its own id.
    /// </summary>
    public Guid PaneId { get; set; } = Guid.NewGuid();
    public WorkspacePaneSide Side { get; set; }
    public WorkspaceLocationKey? Identity { get; set; }
    public WorkspaceSurfaceKind Kind { get; set; }
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    public string? DriveId { get; set; }
    public string? ListId { get; set; }
    public string? LibraryName { get; set; }
    public string? RootItemId { get; set; }
    public WorkspaceNavigationState Navigation { get; set; } = new();
    public WorkspacePresentationState Presentation { get; set; } = new();
    public WorkspaceTabLoadState LoadState { get; set; }
    public string? RecoverableErrorCode { get; set; }

    [JsonIgnore]
    public bool HasLocation => Identity is not null && !string.IsNullOrWhiteSpace(DriveId);

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(LibraryName)
        ? string.IsNullOrWhiteSpace(SiteName) ? Side == WorkspacePaneSide.Left ? "Left pane" : "Right pane" : SiteName
        : SiteName + " – " + LibraryName;
}

public sealed class WorkspaceSplitState
{
    public WorkspaceSplitOrientation Orientation { get; set; }
    public double Ratio { get; set; } = .5;
    public WorkspacePaneSide FocusedSide { get; set; }
    /// <summary>
    /// Each default pane is tagged with its side, so a pane's DisplayName fallback matches its
    /// position.
    /// </summary>
    public WorkspacePaneState Left { get; set; } = new() { Side = WorkspacePaneSide.Left };
    public WorkspacePaneState Right { get; set; } = new() { Side = WorkspacePaneSide.Right };

    [JsonIgnore]
    public WorkspacePaneState FocusedPane => FocusedSide == WorkspacePaneSide.Left ? Left : Right;

    [JsonIgnore]
    public WorkspacePaneState OtherPane => FocusedSide == WorkspacePaneSide.Left ? Right : Left;
}

public sealed class WorkspaceCompareState
{
    /// <summary>
    /// Identifies one side-by-side workspace session.
    /// </summary>
    public Guid SessionId { get; set; } = Guid.NewGuid();

    public WorkspacePaneState Left { get; set; } = new() { Side = WorkspacePaneSide.Left };

    public WorkspacePaneState Right { get; set; } = new() { Side = WorkspacePaneSide.Right };

    public FenneRia.Services.Services.Comparison.ComparisonProfileKind ProfileKind { get; set; } =
        FenneRia.Services.Services.Comparison.ComparisonProfileKind.Content;

    /// <summary>
    /// User-visible result filter in the comparison results. Defaults to Differences.
    /// </summary>
    public ComparisonViewFilter Filter { get; set; } = ComparisonViewFilter.Differences;

    public string? SearchText { get; set; }

    /// <summary>
    /// Optional path mappings for the compare pane pair.
    /// </summary>
    public List<FenneRia.Services.Services.Comparison.ComparisonPathMapping> PathMappings { get; set; } = [];

    /// <summary>
    /// Saved exclusions for this comparison.
    /// </summary>
    public List<FenneRia.Services.Services.Comparison.ComparisonExclusion> Exclusions { get; set; } = [];
    public HashSet<string> ExpandedRowIds { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> SelectedRowIds { get; set; } = new(StringComparer.Ordinal);
    public double ScrollOffset { get; set; }
    public DateTimeOffset? LastCompletedUtc { get; set; }
    /// <summary>
    /// Results start out marked stale, and LastCompletedUtc starts out null.
    /// </summary>
    public bool ResultsAreStale { get; set; } = true;

    public int CriteriaRevision { get; set; }

    public int PlanRevision { get; set; }

    [JsonIgnore]
    public FenneRia.Services.Services.Comparison.ReconciliationPlan? DraftPlan { get; set; }

    [JsonIgnore]
    public IReadOnlyList<FenneRia.Services.Services.Comparison.ComparisonRow> Rows { get; set; } =
        Array.Empty<FenneRia.Services.Services.Comparison.ComparisonRow>();
    [JsonIgnore]
    public FenneRia.Services.Services.Comparison.ComparisonSummary Summary { get; set; } =
        FenneRia.Services.Services.Comparison.ComparisonSummary.Empty;
}
