/*
 * Turns comparison rows into a draft reconciliation plan according to a preset. Build skips
 * excluded rows, asks BuildEntry for each remaining row and keeps only the entries it returns, so
 * rows needing no action drop out of the plan. BuildEntry chooses a direction, picks the source
 * and target sides, maps the row status to an action and a risk, and records the parent path of
 * the row. Each resulting entry starts in the Draft validation state, ready for the validator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneRia.Services.Services.Comparison;

public sealed class ReconciliationPlanner : IReconciliationPlanner
{
    public ReconciliationPlan Build(
        Guid sessionId,
        IEnumerable<ComparisonRow> rows,
        ReconciliationPreset preset,
        int revision = 1)
    {
        // Reuses the sequence when it is already a read-only collection, so it is enumerated only
        // once and its Count can presize the list.
        var allRows = rows as IReadOnlyCollection<ComparisonRow> ?? rows.ToList();
        var entries = new List<ReconciliationPlanEntry>(allRows.Count);
        foreach (var row in allRows)
        {
            if (row.IsExcluded)
            {
                continue;
            }

            var entry = BuildEntry(row, preset);
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }

        // Revision is clamped to at least 1, so 0 or -3 both become 1. Each call also stamps a
        // fresh plan ID and the current UTC time.
        return new ReconciliationPlan(Guid.NewGuid(), sessionId, Math.Max(1, revision), DateTimeOffset.UtcNow, entries);
    }

    private static ReconciliationPlanEntry? BuildEntry(ComparisonRow row, ReconciliationPreset preset)
    {
        if (preset == ReconciliationPreset.ReportOnly) return null;
        // UpdateLeftFromRight copies right to left, and every other preset starts left to right;
        // the merge preset then overrides this per row.
        var direction = preset == ReconciliationPreset.UpdateLeftFromRight
            ? ReconciliationDirection.RightToLeft
            : ReconciliationDirection.LeftToRight;
        var source = direction == ReconciliationDirection.LeftToRight ? row.Left : row.Right;
        var target = direction == ReconciliationDirection.LeftToRight ? row.Right : row.Left;
        // Merge handles only one-sided rows and copies toward the side that lacks the item; rows
        // present on both sides yield no entry.
        if (preset == ReconciliationPreset.MergeBothDirections)
        {
            if (row.Status == ComparisonOverallStatus.RightOnly)
            {
                direction = ReconciliationDirection.RightToLeft; source = row.Right; target = row.Left;
            }
            else if (row.Status == ComparisonOverallStatus.LeftOnly)
            {
                direction = ReconciliationDirection.LeftToRight; source = row.Left; target = row.Right;
            }
            else return null;
        }
        // With no item on the source side there is nothing to copy from, for example a RightOnly
        // row under a left-to-right preset.
        if (source is null) return null;

        // One-sided rows become Copy or CreateFolder only when the direction points away from the
        // side that has the item. Differing rows become Replace for files and ApplyPermissions for
        // folders.
        var action = row.Status switch
        {
            ComparisonOverallStatus.LeftOnly when direction == ReconciliationDirection.LeftToRight => source.IsFolder ? ReconciliationAction.CreateFolder : ReconciliationAction.Copy,
            ComparisonOverallStatus.RightOnly when direction == ReconciliationDirection.RightToLeft => source.IsFolder ? ReconciliationAction.CreateFolder : ReconciliationAction.Copy,
            ComparisonOverallStatus.Different or ComparisonOverallStatus.ContentDifferent or ComparisonOverallStatus.NewerOnLeft or ComparisonOverallStatus.NewerOnRight => source.IsFolder ? ReconciliationAction.ApplyPermissions : ReconciliationAction.Replace,
            _ => ReconciliationAction.Ignore
        };
        // StructureOnly keeps only folder creations, while every other preset drops rows whose
        // action resolved to Ignore.
        if (preset == ReconciliationPreset.StructureOnly && (!source.IsFolder || action != ReconciliationAction.CreateFolder)) return null;
        if (preset != ReconciliationPreset.StructureOnly && action == ReconciliationAction.Ignore) return null;
        var risk = action switch
        {
            ReconciliationAction.Copy or ReconciliationAction.CreateFolder => ReconciliationRisk.Low,
            ReconciliationAction.Replace or ReconciliationAction.Move => ReconciliationRisk.Medium,
            ReconciliationAction.ApplyPermissions or ReconciliationAction.Delete => ReconciliationRisk.High,
            _ => ReconciliationRisk.Low
        };
        return new ReconciliationPlanEntry(Guid.NewGuid(), row.RowId, action, direction, source, target, ParentPath(row.RelativePath),
            row.Status is ComparisonOverallStatus.LeftOnly or ComparisonOverallStatus.RightOnly ? "The item is missing from the destination." : "The compared items differ under the active profile.",
            risk, ReconciliationValidationState.Draft);
    }

    /// <summary>
    /// Returns the text before the last slash, so a/b/c.txt gives a/b, and returns an empty string
    /// for a top-level name with no slash.
    /// </summary>
    private static string ParentPath(string relativePath)
        => relativePath.LastIndexOf('/') is >= 0 and var index ? relativePath[..index] : string.Empty;
}
