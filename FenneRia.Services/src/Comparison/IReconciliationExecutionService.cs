/*
 * Reconciliation runs in two steps: PrepareAsync turns a plan, both roots and the current
 * comparison rows into a preview, and QueueAsync takes that preview and returns the queued
 * workspace transfer handles.
 */
using System.Security.Cryptography;
using FenneRia.Common;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Services.Services.Comparison;

public interface IReconciliationExecutionService
{
    Task<ReconciliationExecutionPreview> PrepareAsync(
        ReconciliationPlan plan,
        ComparisonRoot leftRoot,
        ComparisonRoot rightRoot,
        IReadOnlyCollection<ComparisonRow> rows,
        bool confirm,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WorkspaceTransferHandle>> QueueAsync(
        ReconciliationExecutionPreview preview,
        CancellationToken cancellationToken = default);
}
