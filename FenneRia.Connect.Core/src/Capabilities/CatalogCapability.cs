using FenneRia.Connect.Common;
using FenneRia.Connect.Common.Catalog;
using FenneRia.Connect.Core.Policy;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Connect.Core.Capabilities
{
    /// <summary>
    /// Catalog — queries only. Lists configured libraries for the signed-in tenant with the index health of
    /// each, so a client can tell a complete index from a partial one without opening the app.
    /// </summary>
    public sealed class CatalogCapability : ICatalogCapability
    {
        private readonly ISiteRepository _sites;
        private readonly IDriveIndexRepository _index;
        private readonly ISettingsService _settings;
        private readonly ICapabilityPolicy _policy;

        public CatalogCapability(ISiteRepository sites, IDriveIndexRepository index, ISettingsService settings, ICapabilityPolicy policy)
        {
            _sites = sites;
            _index = index;
            _settings = settings;
            _policy = policy;
        }

        /// <inheritdoc />
        public Task<CapabilityResult<ListLocationsResponse>> ListLocationsAsync(ListLocationsRequest request, CapabilityContext context, CancellationToken cancellationToken)
        {
            // Catalog is read-only, so only the Query checks apply: shutdown and sign-in.
            var error = _policy.Authorize(RiskClass.Query, context);
            if (error is not null)
            {
                return Task.FromResult(CapabilityResult<ListLocationsResponse>.Fail(error));
            }

            // Validate the explicit target up front, even though the per-site lookup below would quietly match nothing -
            // otherwise list_locations { siteId: "nope" } returns ok with empty arrays.
            if (!string.IsNullOrEmpty(request.SiteId) && _policy.AuthorizeSite(request.SiteId, context) is { } siteError)
            {
                return Task.FromResult(CapabilityResult<ListLocationsResponse>.Fail(siteError));
            }

            // With no SiteId every configured library is listed; an empty result is an ok with an
            // empty list.
            var libraries = string.IsNullOrEmpty(request.SiteId) ? _sites.GetLibraries() : _sites.GetLibraries(request.SiteId);
            var ttlMinutes = _settings.DefaultTtlMinutes;
            // Root indexes are loaded once for all drives, not once per library.
            var roots = IndexHealthMapper.RootIndexesByDrive(_index);
            var results = new List<LocationSummary>(libraries.Count);
            foreach (var library in libraries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A library with no root index leaves root null, which Project receives as is.
                roots.TryGetValue(library.DriveId, out var root);
                var (health, percentComplete, indexedAt, indexError) = IndexHealthMapper.Project(_index.GetDriveScanHealth(library.DriveId), root, ttlMinutes);
                // The site display name is null when the site metadata is missing.
                results.Add(new LocationSummary(new LocationRef(library.SiteId, _sites.GetSiteMeta(library.SiteId)?.Item1, library.ListId, library.LibraryName, library.DriveId), health, percentComplete, indexedAt, indexError));
            }

            return Task.FromResult(CapabilityResult<ListLocationsResponse>.Ok(new ListLocationsResponse(results)));
        }
    }
}
