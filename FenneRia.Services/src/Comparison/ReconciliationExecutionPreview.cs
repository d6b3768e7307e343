/*
 * Immutable record summarizing a reconciliation before it runs: its transfer plans, action and
 * top-level transfer counts, estimated byte total, execution and confirmation flags, and warnings.
 */
using System.Collections.Generic;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services.Comparison;

public sealed record ReconciliationExecutionPreview(
    IReadOnlyList<WorkspaceTransferPlan> TransferPlans,
    int PlanActionCount,
    int TopLevelTransferCount,
    long EstimatedBytes,
    bool CanExecute,
    bool RequiresConfirmation,
    IReadOnlyList<string> Warnings);
