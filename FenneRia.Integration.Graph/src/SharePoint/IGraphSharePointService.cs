using System.Collections.Generic;

namespace FenneRia.Integration.Graph.SharePoint;

/// <summary>
/// Bespoke Graph operations for SharePoint drive sharing audit, library provisioning, and audience
/// narrowing. Sites/drives/lists are Graph <b>Beta</b>-only. Substrate/SDK types never escape — the
/// detection layer maps from the neutral records below.
/// </summary>
public interface IGraphSharePointService
{
    /// <summary>The live sharing posture of a drive's root item. Degrade-and-disclose when unreadable.</summary>
    Task<SharePointAudience> ReadLibraryAudienceAsync(string siteId, string driveId, CancellationToken ct = default);

    /// <summary>Provision a new document library (a backing list) on the site and resolve its drive.</summary>
    Task<ProvisionedLibrary> CreateLibraryAsync(string siteId, string displayName, CancellationToken ct = default);

    /// <summary>
    /// Remove the listed grants (by permission id) from the drive root. A grant with no permission id
    /// cannot be targeted by Graph and is skipped.
    /// </summary>
    Task<AudienceNarrowingResult> SetLibraryAudienceAsync(
        string siteId, string driveId, IReadOnlyList<AudienceGrant> grantsToRemove, CancellationToken ct = default);
}
