/*
 * Policy checks used by the capabilities: each returns null to allow the call, or the
 * CapabilityError to send back.
 */
using FenneRia.Connect.Common;

namespace FenneRia.Connect.Core.Policy;

public interface ICapabilityPolicy
{
    CapabilityError? Authorize(RiskClass risk, CapabilityContext context);

    CapabilityError? AuthorizeEntitlement(CapabilityContext context);

    CapabilityError? AuthorizeDrive(string driveId, CapabilityContext context);

    CapabilityError? AuthorizeSite(string siteId, CapabilityContext context);
}
