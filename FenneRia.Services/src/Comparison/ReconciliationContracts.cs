using System.Security.Cryptography;
using FenneRia.Common;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services.Comparison;

public enum ReconciliationAction
{
    Copy,
    Move,
    CreateFolder,
    Replace,
    Delete,
    CopyMetadata,
    ApplyPermissions,
    Ignore,
    Update,
    /// <summary>The execution service's name for <see cref="Copy"/>.</summary>
    CopyOut = Copy,
    /// <summary>The execution service's name for <see cref="Replace"/>.</summary>
    Overwrite = Replace,
}

public enum ReconciliationPreset
{
    UpdateRightFromLeft,
    UpdateLeftFromRight,
    MergeBothDirections,
    StructureOnly,
    ReportOnly,
}

/// <summary>
/// This is kept separate from WorkspaceTransferRisk even though the members match.
/// </summary>
public enum ReconciliationRisk
{
    Low,
    Medium,
    High,
    Blocked,
}

public enum ReconciliationDirection
{
    LeftToRight,
    RightToLeft,
    /// <summary>The execution service's name for <see cref="LeftToRight"/>: it writes into the right root.</summary>
    CopyOut = LeftToRight,
}

public enum ReconciliationValidationState
{
    Draft,
    Ready,
    Warning,
    Blocked,
    Stale,
    Invalid,
    NeedsClaim,
    /// <summary>The execution service's and the page's name for <see cref="Draft"/>.</summary>
    NotValidated = Draft,
}

public interface IReconciliationPlanner
{
    /// <summary>
    /// revision defaults to 1 when omitted.
    /// </summary>
    ReconciliationPlan Build(Guid sessionId, IEnumerable<ComparisonRow> rows, ReconciliationPreset preset, int revision = 1);
}

public interface IReconciliationValidator
{
    /// <summary>
    /// Validation takes the current rows and a staleness flag, and returns a plan instead of
    /// throwing.
    /// </summary>
    ReconciliationPlan Validate(ReconciliationPlan plan, IReadOnlyCollection<ComparisonRow> currentRows, bool resultsAreStale);
}
