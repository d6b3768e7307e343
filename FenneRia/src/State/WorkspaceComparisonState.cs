using FenneRia.Services.Services.Comparison;
namespace FenneRia.State;

/// <summary>
/// Sets the search text of the workspace's comparison view.
/// </summary>
public sealed record SetWorkspaceComparisonSearch( string SearchText ) : WorkspaceCommand;

/// <summary>Records the selected comparison rows.</summary>
public sealed record SetWorkspaceComparisonSelection(
	IReadOnlyCollection<string> RowIds ) : WorkspaceCommand;

/// <summary>A single row's expand/collapse action.</summary>
public sealed record SetWorkspaceComparisonExpansion( string RowId, bool Expanded ) : WorkspaceCommand;

/// <summary>Replaces the whole set of expanded rows, e.g. for expand-all /
/// collapse-all.</summary>
public sealed record SetWorkspaceComparisonExpansions(
	IReadOnlyCollection<string> RowIds ) : WorkspaceCommand;

/// <summary>Commits a computed <paramref name="Result"/> to the state, tagged
/// with the tab and session it was computed against and the
/// <paramref name="CriteriaRevision"/> it was computed for.
/// </summary>
public sealed record SetWorkspaceComparisonResults(
	Guid TabId,
	Guid SessionId,
	ComparisonResult Result,
	int CriteriaRevision = 0 ) : WorkspaceCommand;

/// <summary>
/// Carries no data; marks the current comparison result as out of date without clearing it.
/// Together with the revision tag on committed results, this lets an older result be told apart
/// from one matching the current criteria.
/// </summary>
public sealed record MarkWorkspaceComparisonStale : WorkspaceCommand;

/// <summary>
/// Sets or clears the reconciliation plan of the current comparison.
/// </summary>
public sealed record SetWorkspaceReconciliationPlan( ReconciliationPlan? Plan ) : WorkspaceCommand;
