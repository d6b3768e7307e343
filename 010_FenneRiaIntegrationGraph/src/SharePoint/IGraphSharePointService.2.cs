using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenneRia.Integration.Graph.SharePoint;

public interface IGraphSharePointService
{
    Task<SharePointAudience> ReadLibraryAudienceAsync(
        string siteId,
        string driveId,
        CancellationToken ct = default);

    Task<ProvisionedLibrary> CreateLibraryAsync(
        string siteId,
        string displayName,
        CancellationToken ct = default);

    /// <summary>
    /// Only removes grants; the caller picks which ones, typically from a prior
    /// ReadLibraryAudienceAsync.
    /// </summary>
    Task<AudienceNarrowingResult> SetLibraryAudienceAsync(
        string siteId,
        string driveId,
        IReadOnlyList<AudienceGrant> grantsToRemove,
        CancellationToken ct = default);
}
