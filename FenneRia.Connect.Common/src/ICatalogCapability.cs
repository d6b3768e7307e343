using System.Threading;
using System.Threading.Tasks;
using FenneRia.Connect.Common.Catalog;

namespace FenneRia.Connect.Common;

/// <summary>
/// Family B capability. Lists indexed locations in authorized scope. No Graph calls;
/// reads only the connector-owned <see cref="Shared.Index.IIndexCatalog"/>.
/// </summary>
public interface ICatalogCapability
{
    /// <summary>List every drive row currently held by the catalog index.</summary>
    Task<CapabilityResult<ListLocationsResponse>> ListLocationsAsync(
        ListLocationsRequest request,
        CapabilityContext context,
        CancellationToken cancellationToken);
}
