/*
 * Holds an immutable reconciliation plan made of per-row entries, stamped with plan and session
 * IDs, a revision and a creation time, and offering a derived transfer-size estimate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneRia.Services.Services.Comparison;

public sealed record ReconciliationPlanEntry(
    Guid EntryId,
    string RowId,
    ReconciliationAction Action,
    ReconciliationDirection Direction,
    ComparisonItem? Source,
    ComparisonItem? Target,
    string TargetParentRelativePath,
    string Reason,
    ReconciliationRisk Risk,
    ReconciliationValidationState ValidationState,
    string? ValidationMessage = null);

public sealed record ReconciliationPlan(
    Guid PlanId,
    Guid SessionId,
    int Revision,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<ReconciliationPlanEntry> Entries)
{
    /// <summary>
    /// Counts only Copy, Replace and Update entries, and a missing source adds 0. For example, a
    /// 100-byte Copy plus a 50-byte Replace gives 150, while a CreateFolder adds nothing.
    /// </summary>
    public long EstimatedBytes => Entries
        .Where(entry => entry.Action is ReconciliationAction.Copy or ReconciliationAction.Replace or ReconciliationAction.Update)
        .Sum(entry => entry.Source?.Size ?? 0L);
}
