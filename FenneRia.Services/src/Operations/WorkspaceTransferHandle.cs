using System;
using System.Threading.Tasks;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// A handle onto a <em>running</em> workspace transfer batch.
/// </summary>
/// <param name="JobId">
/// Id of the operation that owns this batch.
/// </param>
/// <param name="Completion">
/// Completes with the <see cref="WorkspaceTransferResult"/> of the batch.
/// </param>
/// <param name="CancelAsync">
/// Requests cancellation of the running batch.
/// </param>
public sealed record WorkspaceTransferHandle(
    string JobId,
    Task<WorkspaceTransferResult> Completion,
    Func<Task<bool>> CancelAsync);
