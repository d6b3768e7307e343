/*
 * Declares index operations, which read an index's status and request a refresh, each returning
 * its response wrapped in a CapabilityResult.
 */
using FenneRia.Connect.Common.Indexing;
namespace FenneRia.Connect.Common;
public interface IIndexCapability
{
    Task<CapabilityResult<IndexStatusResponse>> GetStatusAsync(IndexStatusRequest request, CapabilityContext context, CancellationToken cancellationToken);
    Task<CapabilityResult<RefreshIndexResponse>> RefreshAsync(RefreshIndexRequest request, CapabilityContext context, CancellationToken cancellationToken);
}
