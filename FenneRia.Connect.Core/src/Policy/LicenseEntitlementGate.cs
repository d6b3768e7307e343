/*
 * Grants write tools only when the license service allows the "connect-write-tools" feature.
 * CapabilityPolicy consults it for Mutation and Destructive requests and in AuthorizeEntitlement.
 */
using FenneRia.Connect.Common;
using FenneRia.Services.Services.Licensing;

namespace FenneRia.Connect.Core.Policy
{
    /// <summary>The license-backed <see cref="IConnectEntitlementGate"/>.</summary>
    public sealed class LicenseEntitlementGate : IConnectEntitlementGate
    {
        private readonly ILicenseService _license;

        public LicenseEntitlementGate(ILicenseService license) => _license = license;

        /// <inheritdoc />
        public bool WriteToolsEntitled => _license.IsFeatureAllowed("connect-write-tools");
    }
}
