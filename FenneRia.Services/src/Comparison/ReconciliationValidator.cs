/*
 * Re-checks each plan entry against the latest comparison rows and returns a copy of the plan
 * whose entries carry a validation state and a message. The checks run in a fixed order, and the
 * first one that matches decides the state. The order is: stale results, a vanished row, a missing
 * source, a changed source identity, an incomplete row status, and then the risk level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneRia.Services.Services.Comparison;

public sealed class ReconciliationValidator : IReconciliationValidator
{
    public ReconciliationPlan Validate(
        ReconciliationPlan plan,
        IReadOnlyCollection<ComparisonRow> currentRows,
        bool resultsAreStale)
    {
        // Rows are looked up by RowId with ordinal comparison; ToDictionary throws if the current
        // rows contain a duplicate RowId.
        var byId = currentRows.ToDictionary(row => row.RowId, StringComparer.Ordinal);
        var validated = plan.Entries.Select(entry =>
        {
            if (resultsAreStale)
                return entry with { ValidationState = ReconciliationValidationState.Stale, ValidationMessage = "Comparison results changed or require refresh." };
            if (!byId.TryGetValue(entry.RowId, out var row))
                return entry with { ValidationState = ReconciliationValidationState.Blocked, ValidationMessage = "The aligned comparison row no longer exists." };
            if (entry.Source is null)
                return entry with { ValidationState = ReconciliationValidationState.Blocked, ValidationMessage = "The source item is unavailable." };
            // Compares the planned source ID with the item now on the same side of the row, so a
            // replaced or removed item marks the entry Stale.
            if (!string.Equals(entry.Source.Id, entry.Direction == ReconciliationDirection.LeftToRight ? row.Left?.Id : row.Right?.Id, StringComparison.Ordinal))
                return entry with { ValidationState = ReconciliationValidationState.Stale, ValidationMessage = "The source identity no longer matches the compared item." };
            if (row.Status is ComparisonOverallStatus.Error or ComparisonOverallStatus.AccessDenied or ComparisonOverallStatus.NotCompared or ComparisonOverallStatus.Skipped)
                return entry with { ValidationState = ReconciliationValidationState.Blocked, ValidationMessage = "This item does not have a complete, actionable comparison result." };
            // Medium and High risk entries still pass, but they get a Warning instead of Ready.
            if (entry.Risk is ReconciliationRisk.Medium or ReconciliationRisk.High)
                return entry with { ValidationState = ReconciliationValidationState.Warning, ValidationMessage = "Remote permissions, locks, retention, required metadata, and conflicts must be rechecked immediately before execution." };
            return entry with { ValidationState = ReconciliationValidationState.Ready, ValidationMessage = "Plan structure is valid; remote capability checks remain required at execution." };
        }).ToArray();
        // Plan identity, revision and creation time are kept; only Entries is replaced.
        return plan with { Entries = validated };
    }
}
