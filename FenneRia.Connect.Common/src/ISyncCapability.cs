/*
 * Declares sync management: listing, creating, starting, updating and deleting syncs, plus listing
 * and resolving conflicts and searching content.
 */
using FenneRia.Connect.Common.Sync;
namespace FenneRia.Connect.Common;
public interface ISyncCapability
{
    /// <summary>
    /// Listing takes no request object, so the context and token are its only inputs.
    /// </summary>
    Task<CapabilityResult<ListSyncsResponse>> ListSyncsAsync(CapabilityContext context, CancellationToken cancellationToken);
    /// <summary>
    /// Create and update both return a SyncSummary for the affected sync.
    /// </summary>
    Task<CapabilityResult<SyncSummary>> CreateSyncAsync(CreateSyncRequest request, CapabilityContext context, CancellationToken cancellationToken);
    /// <summary>
    /// Start, conflict lookup and delete identify the sync by a plain id string rather than by a
    /// request type.
    /// </summary>
    Task<CapabilityResult<StartSyncResponse>> StartSyncAsync(string syncId, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<SyncConflictsResponse>> GetConflictsAsync(string syncId, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<ResolveConflictResponse>> ResolveConflictAsync(ResolveConflictRequest request, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<SyncSummary>> UpdateSyncAsync(UpdateSyncRequest request, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<DeleteSyncResponse>> DeleteSyncAsync(string syncId, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<SearchContentResponse>> SearchContentAsync(SearchContentRequest request, CapabilityContext context, CancellationToken cancellationToken);
}
