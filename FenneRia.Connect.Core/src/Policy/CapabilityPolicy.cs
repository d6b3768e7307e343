/*
 * Holds the refusal checks that capabilities run before acting. Authorize tests a fixed order of
 * gates: shutdown, sign-in, the write setting and then the write license. The first gate that
 * fails decides the error code, and the two write gates apply only to Mutation and Destructive
 * risk. AuthorizeDrive and AuthorizeSite confirm that a named library or site exists in the site
 * repository. Every refusal passes through Refuse, which logs a warning and returns a
 * CapabilityError carrying the caller's correlation id.
 */
using Microsoft.Extensions.Logging;
using FenneRia.Connect.Common;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Connect.Core.Policy
{
    /// <summary>Enforces auth, write access, shutdown, and location policy in one place for every capability.</summary>
    public sealed class CapabilityPolicy : ICapabilityPolicy
    {
        private readonly IAuthService _auth;
        private readonly ISettingsService _settings;
        private readonly ISiteRepository _sites;
        private readonly IConnectShutdownSignal _shutdown;
        private readonly IConnectWriteGate _writes;
        private readonly IConnectEntitlementGate _entitlement;
        private readonly ILogger<CapabilityPolicy> _logger;

        public CapabilityPolicy(IAuthService auth, ISettingsService settings, ISiteRepository sites, IConnectShutdownSignal shutdown, IConnectWriteGate writes, IConnectEntitlementGate entitlement, ILogger<CapabilityPolicy> logger)
        {
            _auth = auth;
            _settings = settings;
            _sites = sites;
            _shutdown = shutdown;
            _writes = writes;
            _entitlement = entitlement;
            _logger = logger;
        }

        /// <inheritdoc />
        public CapabilityError? Authorize(RiskClass risk, CapabilityContext context)
        {
            // Shutdown is tested first, so a closing app reports ShuttingDown even when it is also
            // signed out.
            if (_shutdown.IsShuttingDown)
            {
                return Refuse(CapabilityErrorCode.ShuttingDown, "FenneRia is shutting down and is not accepting new requests.", context, retryable: true);
            }

            // Both the tenant store and a current tenant are required. The refusal is retryable
            // because signing in clears it.
            if (!_settings.IsTenantStoreAvailable || _auth.CurrentTenant is null)
            {
                return Refuse(CapabilityErrorCode.SignInRequired, "FenneRia is not signed in to Microsoft 365. Sign in from the FenneRia window, then retry.", context, retryable: true);
            }

            // Query and Operation risk skip both write gates, so an index refresh still runs with
            // writes disabled. The setting is tested before the license, so an unlicensed install
            // with writes off reports WriteDisabled.
            if ((risk == RiskClass.Mutation || risk == RiskClass.Destructive) && !_writes.WritesEnabled)
            {
                return Refuse(CapabilityErrorCode.WriteDisabled, "Write operations are disabled for this FenneRia integration.", context, remediationHint: "Enable write access for programmatic clients in FenneRia Settings.");
            }

            if ((risk == RiskClass.Mutation || risk == RiskClass.Destructive) && !_entitlement.WriteToolsEntitled)
            {
                return RefuseUnlicensed(context);
            }

            return null;
        }

        /// <inheritdoc />
        public CapabilityError? AuthorizeEntitlement(CapabilityContext context) => _entitlement.WriteToolsEntitled ? null : RefuseUnlicensed(context);

        private CapabilityError RefuseUnlicensed(CapabilityContext context) => Refuse(
            CapabilityErrorCode.LicenseRequired,
            "This needs a FenneRia Pro license. Searching and reading the index do not.",
            context,
            remediationHint: "Activate a Pro license in FenneRia Settings, then reconnect.");

        /// <inheritdoc />
        public CapabilityError? AuthorizeDrive(string driveId, CapabilityContext context)
        {
            // Null, empty and whitespace ids fail here, before the repository is queried.
            if (string.IsNullOrWhiteSpace(driveId))
            {
                return Refuse(CapabilityErrorCode.InvalidArgument, "driveId is required.", context);
            }

            // A library counts as configured when GetLibrary finds it by its drive id.
            if (_sites.GetLibrary(driveId) is null)
            {
                return Refuse(CapabilityErrorCode.LocationNotConfigured, "That library is not configured in FenneRia for the current tenant.", context, remediationHint: "List the configured locations to see the libraries available.");
            }

            return null;
        }

        /// <inheritdoc />
        public CapabilityError? AuthorizeSite(string siteId, CapabilityContext context)
        {
            if (string.IsNullOrWhiteSpace(siteId))
            {
                return Refuse(CapabilityErrorCode.InvalidArgument, "siteId is required.", context);
            }

            // A site counts as configured when GetSiteMeta returns non-null.
            if (_sites.GetSiteMeta(siteId) is null)
            {
                return Refuse(CapabilityErrorCode.LocationNotConfigured, "That site is not configured in FenneRia for the current tenant.", context, remediationHint: "List the configured locations to see the sites available.");
            }

            return null;
        }

        private CapabilityError Refuse(CapabilityErrorCode code, string message, CapabilityContext context, bool retryable = false, string? remediationHint = null)
        {
            // The log carries the code, correlation id and client name, but not the message text.
            _logger.LogWarning("Connect call refused: {ErrorCode} {CorrelationId} {ClientName}", code, context.CorrelationId, context.ClientName);
            // Retryable defaults to false, so only the shutdown and sign-in refusals are marked
            // retryable.
            return new CapabilityError(code, message, retryable, remediationHint, context.CorrelationId);
        }
    }
}
