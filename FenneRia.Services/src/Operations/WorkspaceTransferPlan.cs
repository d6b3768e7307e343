/*
 * Pairs a transfer request with per-entry details, an estimated byte total, two flags for
 * execution and confirmation, and warning strings.
 */
using System.Collections.Generic;

namespace FenneRia.Services.Services.Operations;

public sealed record WorkspaceTransferPlan(
    WorkspaceTransferRequest Request,
    IReadOnlyList<WorkspaceTransferPlanEntry> Entries,
    long EstimatedBytes,
    bool CanExecute,
    bool RequiresConfirmation,
    IReadOnlyList<string> Warnings);
